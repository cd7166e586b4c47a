/*
 * Groups calls about the signed-in user: loading the profile and photo, choosing the source
 * folder, starting and polling a sync, sending error feedback and registering a push token. Each
 * method builds a fresh client for one fixed or formatted path and returns the parsed reply, the
 * raw string, or nothing.
 */
using QuabeRia.Apps.Common.Models;
using Newtonsoft.Json;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.Http.Services.Soltenor
{
    /// <summary>
    /// Calls for the signed-in user; none of them passes a token to QuabeRiaApiClient.
    /// </summary>
    public sealed class MeService : IMeService
    {
        const string meGetQuery = "me";
        const string meGetPhotoQuery = "me/photo";
        const string meSetFolder = "me/setfolder";
        /// <summary>
        /// Start and progress share one path; SyncStart posts to it and GetSyncProgress reads it
        /// with GET.
        /// </summary>
        const string meSyncStart = "me/sync";
        const string meSyncProgress = "me/sync";
        const string sendFeedbackGetQueryParams = "me/SendError";
        const string registerTokenQuery = "me/pushToken?token={0}";

        public async Task<User> Me(CancellationToken cancelToken)
        {
            var client = new QuabeRiaApiClient(meGetQuery);
            return await client.RequestGetThrowable<User>(cancelToken);
        }

        public async Task<Stream> PhotoStream(CancellationToken cancelToken, int width = 200, int height = 200)
        {
            // Any failure returns null, so a missing photo and a failed request look the same to
            // the caller.
            try
            {
                // With the defaults the request goes to me/photo?width=200&height=200.
                var queryArgs = $"width={width}&height={height}";
                var query = $"{meGetPhotoQuery}?{queryArgs}";
                var client = new QuabeRiaApiClient(query);
                return await client.RequestGetStream(cancelToken);
            }
            catch
            {
                return null;
            }
        }

        public async Task<User> SetSourceFolder(SourceFolder sourceFolder, CancellationToken cancelToken)
        {
            var client = new QuabeRiaApiClient(meSetFolder);
            var result = await client.RequestOnePost(sourceFolder, cancelToken);
            // Only deserialization is guarded here: a reply that isn't valid User JSON yields
            // null, while exceptions from the request above are not caught.
            try
            {
                return JsonConvert.DeserializeObject<User>(result);
            }
            catch
            {
                return null;
            }
        }

        public async Task<SyncProgress> SyncStart(CancellationToken cancelToken)
        {
            var client = new QuabeRiaApiClient(meSyncStart);
            // Posts with a null body.
            return await client.RequestPost<SyncProgress>(null, cancelToken);
        }

        public async Task<SyncProgress> GetSyncProgress(CancellationToken cancelToken)
        {
            var client = new QuabeRiaApiClient(meSyncProgress);
            return await client.RequestGet<SyncProgress>(cancelToken);
        }

        public async Task SendErrorFeedback(Feedback feedback, CancellationToken cancelToken, bool isCrash)
        {
            var client = new QuabeRiaApiClient(sendFeedbackGetQueryParams);
            await client.RequestThrowable(feedback, cancelToken);
        }

        public async Task<string> RegisterPushToken(string token, CancellationToken cancelToken)
        {
            // The push token is placed in the query string as given, without URL encoding.
            var path = string.Format(registerTokenQuery, token);
            var client = new QuabeRiaApiClient(path);

            return await client.RequestOnePost(cancelToken);
        }
    }
}

/*
 * Fetches the about information and posts user feedback through QuabeRiaApiClient, each call using
 * its own client over a fixed relative path.
 */
using QuabeRia.Apps.Common.Models;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.Http.Services.Soltenor
{
    public sealed class AboutService : IAboutService
    {
        private const string AboutGetQueryParams = "about";
        private const string SendFeedbackGetQueryParams = "about/sendFeedback";

        private readonly string AccessToken;

        public AboutService(string accessToken)
        {
            AccessToken = accessToken;
        }

        public async Task<About> About(CancellationToken cancelToken)
        {
            // The token passed in is ignored by QuabeRiaApiClient. Any failure to fetch or parse
            // yields null.
            var apiClient = new QuabeRiaApiClient(AboutGetQueryParams, AccessToken);
            return await apiClient.RequestGet<About>(cancelToken);
        }

		public async Task<string> SendFeedback(Feedback feedback, CancellationToken cancelToken)
		{
			// Feedback is sent as JSON through the non-throwing POST, so a failed status other
			// than 401 returns the server's error body as the string result.
			var apiClient = new QuabeRiaApiClient(SendFeedbackGetQueryParams, AccessToken);
            return await apiClient.RequestOnePost(feedback, cancelToken);
        }
    }
}

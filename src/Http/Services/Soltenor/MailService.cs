/*
 * Wraps the mail endpoints: paged sync of a folder's mails from a watermark, toggling read state,
 * downloading an attachment and loading mail details. Every path addresses the folder by its
 * Base64EntryId and the mail by its Id. The access token is read from App.CurrentApp on each call,
 * so a changed token applies to the next request without recreating the service. The POST sync
 * variant sends no token and passes its arguments in a compressed body.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Cache;
using QuabeRia.Apps.Common.Models.MailRelated;
using Newtonsoft.Json;

namespace QuabeRia.Apps.Common.Http.Services.Soltenor
{
    public class MailService : IMailService
    {
        private string Token => App.CurrentApp.AccessToken;
        private string mailsGetByWatermark = "mails/{0}/sync?waterMark={1}&pageSize={2}";
        private string mailsPostByWatermark = "mails/sync";
        private string markMailAsUnread = "mails/{0}/mrkunread/{1}";
        private string markMailAsRead = "mails/{0}/mrkread/{1}";
        private string getAttachment = "mails/{0}/attachments/{1}/{2}";
        private string getMailDetails = "mails/{0}/details/{1}";

        public async Task<DiffFolderMailResult> GetMailsForFolder(
            CancellationToken cancelToken, 
            Folder folder, 
            string watermark, 
            int pageSize)
        {
            // A null watermark becomes an empty value. Example: entry id E, null watermark, page
            // size 100 gives mails/E/sync?waterMark=&pageSize=100.
            var queryRequest = string.Format(mailsGetByWatermark, folder.Base64EntryId, watermark ?? "", pageSize);
            var client = new QuabeRiaApiClient(queryRequest, Token);

            return await client.RequestGet<DiffFolderMailResult>(cancelToken);
        }


        public async Task<DiffFolderMailResult> PostMailsForFolder(
            CancellationToken cancelToken,
            Folder folder,
            string watermark,
            int pageSize)
        {
            var queryRequest = string.Format(mailsPostByWatermark);
            var client = new QuabeRiaApiClient(queryRequest);

            // Same body type as the contacts and native-sync watermark requests.
            var request = new NativeSyncService.RequestByWatermark
            {
                PageSize = pageSize,
                WaterMark = watermark,
                FolderId = folder.Base64EntryId
            };

            var response = await client.CompressedRequestThrowable(request, cancelToken);

            return JsonConvert.DeserializeObject<DiffFolderMailResult>(response);
        }

        public async Task<string> ToggleReadStatus(
            CancellationToken cancelToken,
            Folder folder,
            MailModel mail)
        {
            // Chooses the opposite of the current state: a mail with IsRead true goes to
            // mrkunread, any other to mrkread. The local MailModel is not changed here.
            var pathTemplate = mail.IsRead ? markMailAsUnread : markMailAsRead;
            var path = string.Format(pathTemplate, folder.Base64EntryId, mail.Id);
            var client = new QuabeRiaApiClient(path, Token);

            return await client.RequestPut(cancelToken);
        }

        public async Task<Stream> GetAttachment(
            CancellationToken cancelToken,
            Folder folder,
            MailModel mail,
            MailAttachment attachment)
        {
            // Every failure, cancellation included, returns null instead of throwing.
            try
            {
                var path = string.Format(getAttachment, folder.Base64EntryId, mail.Id, attachment.Id);
                var client = new QuabeRiaApiClient(path, Token);
                return await client.RequestGetStream(cancelToken);
            }
            catch 
            { 
                return null; 
            }
        }

        public async Task<MailDetailsModel> GetMailDetails(CancellationToken cancelToken, Folder folder, MailModel mail)
        {
            var path = string.Format(getMailDetails, folder.Base64EntryId, mail.Id);
            var client = new QuabeRiaApiClient(path, Token);

            // Unlike GetAttachment, nothing here catches, so whatever RequestGetThrowable throws
            // reaches the caller.
            return await client.RequestGetThrowable<MailDetailsModel>(cancelToken);
        }
    }
}

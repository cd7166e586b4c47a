/*
 * Maps contact operations on public folders to backend paths and sends each through a new
 * QuabeRiaApiClient. Reads deserialize the JSON reply into the expected model, writes post a
 * ContactDetails or photo bytes, and the two sync methods page changes from a watermark. Every
 * call except PostContactsSync sends the token given to the constructor; PostContactsSync sends no
 * token and carries its arguments in a compressed RequestByWatermark body. Photo download and
 * contact creation turn some failures into null rather than exceptions, which callers must check.
 */
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Cache;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.Http.Services.Soltenor
{
    /// <summary>
    /// Thin wrapper over the sync backend's public-folder endpoints; every call builds a fresh
    /// QuabeRiaApiClient with the token captured at construction.
    /// </summary>
    public sealed class ContactsService : IContactsService
    {
        private readonly string Token;
        /// <summary>
        /// Arguments are inserted by string.Format; GetContacts URL-encodes the search key, so one
        /// containing '&amp;', '#' or spaces stays one value.
        /// </summary>
        private readonly string contactsGetQuery = "publicfolders/{0}/contacts?searchKey={1}&skip={2}&pageSize={3}";
        /// <summary>
        /// Templates are filled positionally: {0} is the folder id and {1} the contact id.
        /// </summary>
        private readonly string contactDetailsGetQuery = "publicfolders/{0}/contact/{1}";
        private readonly string contactPhotoGetQuery = "publicfolders/{0}/contact/{1}/photo";
        private readonly string contactAvailableListFieldsQuery = "publicfolders/contacts/availablelistfields";
        private readonly string updateContactGetQuery = "publicfolders/{0}/update/{1}";
        private readonly string updatePhotoQuery = "publicfolders/{0}/updatephoto/{1}";
        private readonly string createContactGetQuery = "publicfolders/{0}/createcontact";
        private readonly string deleteContactGetQuery = "publicfolders/{0}/delete/{1}";
        private string contactsSyncGetQuery = "publicfolders/{0}/contactssync?waterMark={1}&pageSize={2}";
        /// <summary>
        /// Sync path that carries folder, watermark and page size in the request body rather than
        /// in the query string.
        /// </summary>
        private string contactsSync1dot6Query = "publicfolders/contacts/sync";

        public ContactsService(string token)
        {
            Token = token;
        }

        public async Task<ItemsPaging<ContactInfo>> GetContacts(CancellationToken cancelToken, string folderId, string searchKey = "", int skip = 0, int pageSize = Config.PageSizeRequest)
        {
            // Example: folder F1, search "a b", skip 40, page size 20 gives
            // publicfolders/F1/contacts?searchKey=a+b&skip=40&pageSize=20. A null search key
            // encodes to null, which Format writes as an empty value.
            var queryRequest = string.Format(contactsGetQuery, folderId, System.Net.WebUtility.UrlEncode(searchKey), skip, pageSize);
            var client = new QuabeRiaApiClient(queryRequest, Token);
            return await client.RequestGet<ItemsPaging<ContactInfo>>(cancelToken);
        }

        public async Task<ContactDetails> GetContactDetails(string folderId, string contactId, CancellationToken cancelToken)
        {
            var queryRequest = string.Format(contactDetailsGetQuery, folderId, contactId);
            var client = new QuabeRiaApiClient(queryRequest, Token);
            return await client.RequestGet<ContactDetails>(cancelToken);
        }

        public async Task<Stream> GetContactPhotoStream(string folderId, string contactId, CancellationToken cancelToken)
        {
            // Every exception, cancellation included, is swallowed and reported as a null stream,
            // so callers can't tell a missing photo from a failed request.
            try
            {
                var queryRequest = string.Format(contactPhotoGetQuery, folderId, contactId);
                var client = new QuabeRiaApiClient(queryRequest, Token);
                return await client.RequestGetStream(cancelToken);
            }
            catch
            {
                return null;
            }
        }

        public async Task<string> UpdateContact(string folderId, string contactId, ContactDetails contactDetails, CancellationToken cancelToken)
        {
            var queryRequest = string.Format(updateContactGetQuery, folderId, contactId);
            var client = new QuabeRiaApiClient(queryRequest, Token);
            // Returns the raw response body as a string without parsing it.
            return await client.RequestOnePost(contactDetails, cancelToken);
        }

        public async Task<string> UpdateContactPhoto(string folderId, string contactId, byte[] dataPhoto, CancellationToken cancelToken)
        {
            var queryRequest = string.Format(updatePhotoQuery, folderId, contactId);
            var client = new QuabeRiaApiClient(queryRequest, Token);
            return await client.RequestPostBytes(dataPhoto, cancelToken);
        }

        public async Task<ResponseData> CreateContactDetails(string folderId, ContactDetails contactDetails, CancellationToken cancelToken)
        {
            var queryRequest = string.Format(createContactGetQuery, folderId);
            var client = new QuabeRiaApiClient(queryRequest, Token);
            // Exceptions from the request itself are not caught; only a reply that fails to
            // deserialize becomes null below.
            var result = await client.RequestOnePost(contactDetails, cancelToken);
            try
            {
                return JsonConvert.DeserializeObject<ResponseData>(result);
            }
            catch
            {
                return null;
            }
        }

        public async Task<string> DeleteContact(string folderId, string contactId, CancellationToken cancelToken)
        {
            var queryRequest = string.Format(deleteContactGetQuery, folderId, contactId);
            var client = new QuabeRiaApiClient(queryRequest, Token);
            // Sends with a null body and returns the reply string as is.
            return await client.RequestThrowable(null, cancelToken);
        }

        public async Task<AvailableListFields> GetAvailableListFields(CancellationToken cancelToken)
        {
            // The template has no placeholders, so Format returns it unchanged.
            var queryRequest = string.Format(contactAvailableListFieldsQuery);
            var client = new QuabeRiaApiClient(queryRequest, Token);
            return await client.RequestGet<AvailableListFields>(cancelToken);
        }

        public async Task<DiffFolderContactResult> GetContactsSync(string folderId, string waterMark, int pageSize, CancellationToken cancelToken)
        {
            // Example: folder F1, null watermark, page size 50 gives
            // publicfolders/F1/contactssync?waterMark=&pageSize=50, since string.Format writes
            // null as empty.
            var queryRequest = string.Format(contactsSyncGetQuery, folderId, waterMark, pageSize);
            var client = new QuabeRiaApiClient(queryRequest, Token);
            return await client.RequestGet<DiffFolderContactResult>(cancelToken);
        }

        public async Task<DiffFolderContactResult> PostContactsSync(string folderId, string waterMark, int pageSize, CancellationToken cancelToken)
        {
            var queryRequest = string.Format(contactsSync1dot6Query);
            // No token is passed here, unlike the other calls in this class.
            var client = new QuabeRiaApiClient(queryRequest);

            var request = new NativeSyncService.RequestByWatermark
            {
                PageSize = pageSize,
                WaterMark = waterMark,
                FolderId = folderId
            };

            var response = await client.CompressedRequestThrowable(request, cancelToken);

            // Nothing guards this deserialization, so a malformed reply surfaces as an exception
            // to the caller.
            return JsonConvert.DeserializeObject<DiffFolderContactResult>(response);
        }
    }
}

/*
 * Declares the asynchronous contact operations for a folder. These cover paged listing with
 * search, details, photo read and write, create, update and delete, allowed field lists, and
 * watermark-based sync diffs. Apart from GetContacts, every member takes the CancellationToken
 * last.
 */
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Cache;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.Http.Services
{
    public interface IContactsService
    {
        /// <summary>
        /// The token comes first here so that the trailing parameters can be optional. If only the
        /// token and folder id are passed, searchKey is an empty string, skip is 0 and pageSize is
        /// Config.PageSizeRequest.
        /// </summary>
        Task<ItemsPaging<ContactInfo>> GetContacts(CancellationToken cancelToken, string folderId, string searchKey = "", int skip = 0, int pageSize = Config.PageSizeRequest);
        Task<ContactDetails> GetContactDetails(string folderId, string contactId, CancellationToken cancelToken);
        Task<Stream> GetContactPhotoStream(string folderId, string contactId, CancellationToken cancelToken);
        /// <summary>
        /// Needs both the folder id and the contact id, and returns a string result rather than the
        /// updated details.
        /// </summary>
        Task<string> UpdateContact(string folderId, string contactId, ContactDetails contactDetails, CancellationToken cancelToken);
        /// <summary>
        /// Sends the photo as a raw byte array, while GetContactPhotoStream returns a Stream.
        /// Callers therefore convert between the two forms.
        /// </summary>
        Task<string> UpdateContactPhoto(string folderId, string contactId, byte[] dataPhoto, CancellationToken cancelToken);
        /// <summary>
        /// Returns a ResponseData object, unlike the string returned by the other write calls.
        /// </summary>
        Task<ResponseData> CreateContactDetails(string folderId, ContactDetails contactDetails, CancellationToken cancelToken);
        Task<string> DeleteContact(string folderId, string contactId, CancellationToken cancelToken);
        Task<AvailableListFields> GetAvailableListFields(CancellationToken cancelToken);

        /// <summary>
        /// Get difference between prev and current sync
        /// </summary>
        Task<DiffFolderContactResult> GetContactsSync(string folderId, string waterMark, int pageSize, CancellationToken cancelToken);

        /// <summary>
        /// Post update information about prev sync, get difference between prev and current sync
        /// </summary>
        Task<DiffFolderContactResult> PostContactsSync(string folderId, string waterMark, int pageSize, CancellationToken cancelToken);
    }
}

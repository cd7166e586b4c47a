/*
 * Declares asynchronous mail access for a folder. It covers watermark-paged diffs, read-status
 * toggling, attachment download and message details. Each call takes the CancellationToken first
 * and identifies the folder with a Folder object.
 */
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Cache;
using QuabeRia.Apps.Common.Models.MailRelated;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.Http.Services
{
    public interface IMailService
    {
        Task<DiffFolderMailResult> GetMailsForFolder(CancellationToken cancelToken, Folder folder, string watermark, int pageSize);
        /// <summary>
        /// Has the same signature as GetMailsForFolder and returns the same diff type.
        /// </summary>
        Task<DiffFolderMailResult> PostMailsForFolder(CancellationToken cancelToken, Folder folder, string watermark, int pageSize);
        Task<string> ToggleReadStatus(CancellationToken cancelToken, Folder folder, MailModel mail);
        /// <summary>
        /// Needs the folder, the mail and the attachment together, and returns the content as a
        /// Stream.
        /// </summary>
        Task<Stream> GetAttachment(CancellationToken cancelToken, Folder folder, MailModel mail, MailAttachment attachment);
        Task<MailDetailsModel> GetMailDetails(CancellationToken cancelToken, Folder folder, MailModel mail);
    }
}

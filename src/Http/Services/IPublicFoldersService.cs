/*
 * Declares asynchronous reads for public folders. These cover the child folders of a folder, the
 * folder's permissions and a single folder. Each call takes the token first and then a folder id.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Http.Services
{
    public interface IPublicFoldersService
    {
        Task<IEnumerable<Folder>> PublicFolders(CancellationToken cancelToken, string folderId);
        Task<ExchangeFolderPermission> GetFolderPermissions(CancellationToken cancelToken, string folderId);
        Task<Folder> PublicFolder(CancellationToken cancelToken, string folderId);
    }
}

/*
 * Declares the server calls for native sync. These cover folder listing, contact diffs and photos,
 * reading and saving item maps, status changes, and a staged initial data download. The initial
 * data calls share a folder state guid string: StartPreparingInitialData takes a folder id,
 * GetInitFolderCache reads from that guid at an offset, and CleanInitFolderCache takes the same
 * guid.
 */
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Cache;
using QuabeRia.Apps.Common.Models.NativeSync.Dto;

namespace QuabeRia.Apps.Common.Http.Services
{
    public interface INativeSyncService
    {
        Task<IReadOnlyList<Folder>> GetFolders(CancellationToken cancelToken);
        /// <summary>
        /// The watermark and pageSize parameters bound each diff request for one folder.
        /// </summary>
        Task<DiffFolderContactResult> GetContactForFolder(CancellationToken cancelToken, string folderId, string watermark, int pageSize);
        Task<Stream> GetContactPhoto(CancellationToken cancelToken, string folderId, string contactId);
        
        
        Task<List<NativeItemMap>> GetItemsMap(CancellationToken cancelToken);
        /// <summary>
        /// Takes a read-only list of maps, while GetItemsMap returns a mutable List.
        /// </summary>
        Task SaveItemsMap(CancellationToken cancelToken, IReadOnlyList<NativeItemMap> itemMaps);

        Task<string> ChangeNativeSyncStatus(CancellationToken cancelToken, NativeSyncStatus status);
        
        Task<StartPreparingInitalDataResponse> StartPreparingInitialData(string folderId, CancellationToken cancelToken);
        /// <summary>
        /// The offset lets a caller read the prepared cache in several consecutive calls.
        /// </summary>
        Task<FolderInitialData> GetInitFolderCache(string folderStateGuid, int offset, CancellationToken cancelToken);
        Task CleanInitFolderCache(string folderStateGuid, CancellationToken cancelToken);

        /// <summary>
        /// Whether any synced contact folder changed on the server since the last native sync.
        /// </summary>
        Task<LocalNativeSyncStatus> HasUpdatedContactFolders(CancellationToken cancelToken);
        /// <summary>
        /// Tells the server that the client is applying the pending folder updates.
        /// </summary>
        Task ProceedNativeSync(CancellationToken cancelToken);
    }
}

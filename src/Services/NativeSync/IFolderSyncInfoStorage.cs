/*
 * Stores FolderSyncInfo records. They can be listed in full or filtered by an InitialStepState,
 * updated in bulk, and removed by folder id.
 */
using System.Collections.Generic;
using QuabeRia.Apps.Common.Utils;

namespace QuabeRia.Apps.Common.Services.NativeSync
{
    public interface IFolderSyncInfoStorage
    {
        IReadOnlyList<FolderSyncInfo> GetFoldersSyncList();

        IReadOnlyList<FolderSyncInfo> GetFoldersSyncListByInitialStepState(InitialStepState initialStepState);

        void UpdateFolderSyncInfo(IEnumerable<FolderSyncInfo> folderSyncInfos);

        void RemoveFolderSyncInfo(string folderId);
    }
}

/*
 * Holds one folder's sync state as an immutable snapshot: every property is get-only and is set
 * once by the full constructor. Each With method copies all current values into a new instance,
 * replacing just one, so callers change state by swapping their reference, not by mutating.
 */
using System;
using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Utils
{
    public class FolderSyncInfo
    {
        /// <summary>
        /// Members are implicitly numbered in declaration order, Waiting = 0 through ApplyingCache
        /// = 8, so reordering or inserting members changes their numeric values.
        /// </summary>
        public enum FolderSyncInfoStatus : long
        {
            Waiting,
            SyncInProgress,
            Synced,
            AwaitingDelete,
            DeleteInProgress,
            InitializationInProgress,
            PreparingCache,
            DownloadingCache,
            ApplyingCache
        }

        /// <summary>
        /// Leaves every property at its default: null for Folder and the strings, 0 contacts,
        /// Waiting status, and DateTime.MinValue for LastSynced.
        /// </summary>
        public FolderSyncInfo()
        {
        }

        public FolderSyncInfo(Folder folder, int contactsSynced, DateTime lastSynced, 
            InitialStepState initialStepState, string folderInitialCacheGuid, string watermark = null, 
            FolderSyncInfoStatus status = FolderSyncInfoStatus.Waiting)
        {
            Folder = folder;
            LastWatermark = watermark;
            ContactsSynced = contactsSynced;
            Status = status;
            InitialStepState = initialStepState;
            FolderInitialCacheGuid = folderInitialCacheGuid;
            LastSynced = lastSynced;
        }

        /// <summary>
        /// Stamps LastSynced with DateTime.Now in local time and leaves the watermark null and the
        /// status Waiting.
        /// </summary>
        public FolderSyncInfo(Folder folder, int contactsSynced, InitialStepState initialStepState, string folderInitialCacheGuid) :
            this(folder, contactsSynced, DateTime.Now, initialStepState, folderInitialCacheGuid) { }

        /// <summary>
        /// None of the With methods touches LastSynced, so a new sync time can only come from a
        /// constructor.
        /// </summary>
        public FolderSyncInfo WithSyncStatus(FolderSyncInfoStatus status) =>
            new FolderSyncInfo(Folder, ContactsSynced, LastSynced, InitialStepState, FolderInitialCacheGuid, LastWatermark, status);

        public FolderSyncInfo WithInitialStepState(InitialStepState initialStepState) =>
            new FolderSyncInfo(Folder, ContactsSynced, LastSynced, initialStepState, FolderInitialCacheGuid, LastWatermark, Status);

        public FolderSyncInfo WithInitialGuid(string folderInitialCacheGuid) =>
            new FolderSyncInfo(Folder, ContactsSynced, LastSynced, InitialStepState, folderInitialCacheGuid, LastWatermark, Status);

        public FolderSyncInfo WithLastWatermark(string watermark) =>
            new FolderSyncInfo(Folder, ContactsSynced, LastSynced, InitialStepState, FolderInitialCacheGuid, watermark, Status);

        public FolderSyncInfo WithContactsSynced(int contactsSynced) =>
            new FolderSyncInfo(Folder, contactsSynced, LastSynced, InitialStepState, FolderInitialCacheGuid, LastWatermark, Status);

        public Folder Folder { get; }
        public InitialStepState InitialStepState { get; }
        public string FolderInitialCacheGuid { get; }
        public string LastWatermark { get; }
        public int ContactsSynced { get; }
        public FolderSyncInfoStatus Status { get; }
        public DateTime LastSynced { get; }
    }
}

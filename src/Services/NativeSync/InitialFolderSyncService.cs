/*
 * Drives each folder through the initial snapshot steps. Walk loops over the folder's state and
 * dispatches to RequestSnapshot, WaitUntilReady, Download or Apply. Each step returns the next
 * FolderSyncInfo after Save has persisted it, and reports progress through the matching callback.
 * The server snapshot and the local copy in IFolderCache are both keyed by FolderInitialCacheGuid.
 * A 404 from the server during a walk removes the folder's record. CleanFolderInitialCache frees
 * unfinished snapshots and sets those folders back to Pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Http;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Utils;

namespace QuabeRia.Apps.Common.Services.NativeSync
{
    /// <summary>
    /// First population of a folder from a server snapshot. Each folder walks Pending (ask the
    /// server for a snapshot) → Preparing (wait until it is ready) → ReadyForDownload (download it
    /// into IFolderCache) → Downloaded (write it to the address book) → Complited. Every step is
    /// stored, so an interrupted walk resumes where it stopped.
    /// </summary>
    public class InitialFolderSyncService
    {
        /// <summary>
        /// 20 polls 3 seconds apart: WaitUntilReady waits about a minute, plus request time, before
        /// it gives up.
        /// </summary>
        private const int ReadyPollAttempts = 20;
        private static readonly TimeSpan ReadyPollDelay = TimeSpan.FromSeconds(3);

        private readonly INativeSyncService _nativeSyncService;
        private readonly IFolderCache _folderCache;
        private readonly IContactProcessor _contactProcessor;
        private readonly IFolderSyncInfoStorage _folderSyncInfoStorage;
        /// <summary>
        /// The callbacks run inline on the walking task. A handler that throws ends the walk like a
        /// failing step.
        /// </summary>
        private readonly Action<FolderSyncInfo> _onPreRequest;
        private readonly Action<FolderSyncInfo> _onRequested;
        private readonly Action<FolderSyncInfo> _onPreDownload;
        private readonly Action<FolderSyncInfo> _onDownloaded;
        private readonly Action<FolderSyncInfo> _onApplied;
        private readonly Action<FolderSyncInfo> _onContactsProgress;
        private readonly Action<FolderSyncInfo> _onFolderDeleted;

        public InitialFolderSyncService(
            INativeSyncService nativeSyncService,
            IFolderCache folderCache,
            IContactProcessor contactProcessor,
            IFolderSyncInfoStorage folderSyncInfoStorage,
            Action<FolderSyncInfo> onPreRequest,
            Action<FolderSyncInfo> onRequested,
            Action<FolderSyncInfo> onPreDownload,
            Action<FolderSyncInfo> onDownloaded,
            Action<FolderSyncInfo> onApplied,
            Action<FolderSyncInfo> onContactsProgress,
            Action<FolderSyncInfo> onFolderDeleted)
        {
            _nativeSyncService = nativeSyncService;
            _folderCache = folderCache;
            _contactProcessor = contactProcessor;
            _folderSyncInfoStorage = folderSyncInfoStorage;
            _onPreRequest = onPreRequest;
            _onRequested = onRequested;
            _onPreDownload = onPreDownload;
            _onDownloaded = onDownloaded;
            _onApplied = onApplied;
            _onContactsProgress = onContactsProgress;
            _onFolderDeleted = onFolderDeleted;
        }

        /// <summary>
        /// Callers do not await this, so failures other than cancellation are logged here.
        /// </summary>
        public async Task RepopulateInitialForDeviceFolder(FolderSyncInfo folderSyncInfo, CancellationToken cancellationToken)
        {
            // OperationCanceledException is not caught and reaches the caller. Every other failure
            // is logged.
            try
            {
                await Walk(folderSyncInfo, cancellationToken);
            }
            catch (Exception e) when (!(e is OperationCanceledException))
            {
                Log.Error(e, false);
            }
        }

        public async Task RepopulateFolders(List<FolderSyncInfo> folderSyncInfos, CancellationToken cancellationToken)
        {
            // Folders are walked one after another. With no catch here, an exception stops the
            // remaining folders and reaches the caller.
            foreach (var info in folderSyncInfos)
            {
                await Walk(info, cancellationToken);
            }
        }

        /// <summary>
        /// Frees the server and local snapshots of every folder whose initial download is unfinished.
        /// </summary>
        public async Task CleanFolderInitialCache(CancellationToken cancellationToken)
        {
            // Pending folders have no snapshot yet, and Complited ones have already freed theirs.
            var states = new[] { InitialStepState.Preparing, InitialStepState.ReadyForDownload, InitialStepState.Downloaded };
            foreach (var info in states.SelectMany(_folderSyncInfoStorage.GetFoldersSyncListByInitialStepState))
            {
                if (string.IsNullOrEmpty(info.FolderInitialCacheGuid)) continue;
                try
                {
                    // A snapshot the server no longer has (404) counts as freed. Other failures
                    // propagate and stop the loop.
                    await _nativeSyncService.CleanInitFolderCache(info.FolderInitialCacheGuid, cancellationToken);
                }
                catch (RequestFailedException e) when (e.code == 404)
                {
                }
                _folderCache.RemoveFolderInitialCache(info.FolderInitialCacheGuid);
                // Clearing the guid and resetting to Pending makes the next walk request a fresh
                // snapshot.
                Save(info.WithInitialStepState(InitialStepState.Pending).WithInitialGuid(null));
            }
        }

        private async Task Walk(FolderSyncInfo folderSyncInfo, CancellationToken cancellationToken)
        {
            // The stored record is preferred, matched by Base64EntryId, so a walk resumes from the
            // persisted step. The passed record is used only for a folder not yet stored.
            var info = _folderSyncInfoStorage.GetFoldersSyncList()
                .FirstOrDefault(it => it.Folder.Base64EntryId == folderSyncInfo.Folder.Base64EntryId) ?? folderSyncInfo;
            try
            {
                // Ends on Complited, or on null when WaitUntilReady gives up.
                while (info != null && info.InitialStepState != InitialStepState.Complited)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // No later step can run without a snapshot guid, so the walk restarts from
                    // Pending. This changes only the local copy until RequestSnapshot saves.
                    if (info.InitialStepState != InitialStepState.Pending && string.IsNullOrEmpty(info.FolderInitialCacheGuid))
                    {
                        info = info.WithInitialStepState(InitialStepState.Pending);
                    }
                    // default covers Downloaded and any other state besides the three above.
                    switch (info.InitialStepState)
                    {
                        case InitialStepState.Pending:
                            info = await RequestSnapshot(info, cancellationToken);
                            break;
                        case InitialStepState.Preparing:
                            info = await WaitUntilReady(info, cancellationToken);
                            break;
                        case InitialStepState.ReadyForDownload:
                            info = await Download(info, cancellationToken);
                            break;
                        default:
                            info = await Apply(info, cancellationToken);
                            break;
                    }
                }
            }
            catch (RequestFailedException e) when (e.code == 404)
            {
                // info still holds the last saved step, because the failing await never assigned.
                // The local snapshot, the stored record and the folder itself are all dropped.
                if (!string.IsNullOrEmpty(info.FolderInitialCacheGuid))
                {
                    _folderCache.RemoveFolderInitialCache(info.FolderInitialCacheGuid);
                }
                _folderSyncInfoStorage.RemoveFolderSyncInfo(info.Folder.Base64EntryId);
                _onFolderDeleted(info);
            }
        }

        private async Task<FolderSyncInfo> RequestSnapshot(FolderSyncInfo info, CancellationToken cancellationToken)
        {
            _onPreRequest(info);
            var response = await _nativeSyncService.StartPreparingInitialData(info.Folder.Base64EntryId, cancellationToken);
            // A snapshot that is ready at once skips Preparing. The watermark from this response
            // is kept through to the final Complited record.
            var next = Save(info.WithInitialGuid(response.FolderStateUid).WithLastWatermark(response.WaterMark)
                .WithInitialStepState(response.IsReady ? InitialStepState.ReadyForDownload : InitialStepState.Preparing));
            _onRequested(next);
            return next;
        }

        /// <summary>
        /// Returns null when the snapshot is still not ready, leaving the folder Preparing for a
        /// later sync.
        /// </summary>
        private async Task<FolderSyncInfo> WaitUntilReady(FolderSyncInfo info, CancellationToken cancellationToken)
        {
            // Offset 0 only checks readiness. The contacts are fetched in Download.
            for (var attempt = 0; attempt < ReadyPollAttempts; attempt++)
            {
                var data = await _nativeSyncService.GetInitFolderCache(info.FolderInitialCacheGuid, 0, cancellationToken);
                if (data.IsReady)
                {
                    return Save(info.WithInitialStepState(InitialStepState.ReadyForDownload));
                }
                // The delay honours cancellation, which ends the walk with
                // OperationCanceledException.
                await Task.Delay(ReadyPollDelay, cancellationToken);
            }
            // Nothing is saved, so the stored state stays Preparing and a later walk polls again.
            return null;
        }

        /// <summary>
        /// Pages continue from the number of contacts already cached.
        /// </summary>
        private async Task<FolderSyncInfo> Download(FolderSyncInfo info, CancellationToken cancellationToken)
        {
            _onPreDownload(info);
            var guid = info.FolderInitialCacheGuid;
            bool moreAvaliable;
            do
            {
                // The offset is the count already cached: with 250 contacts stored, the next
                // request starts at 250, so an interrupted download resumes without duplicates.
                var data = await _nativeSyncService.GetInitFolderCache(guid, _folderCache.GetFolderInitialCacheSize(guid), cancellationToken);
                var contacts = data.Contacts ?? new List<ContactDetails>();
                _folderCache.AppendFolderInitialCache(guid, contacts);
                // An empty page stops the loop even when MoreAvaliable is set, so the same offset
                // is never requested forever.
                moreAvaliable = data.MoreAvaliable && contacts.Count > 0;
            }
            while (moreAvaliable);
            var next = Save(info.WithInitialStepState(InitialStepState.Downloaded));
            _onDownloaded(next);
            return next;
        }

        private async Task<FolderSyncInfo> Apply(FolderSyncInfo info, CancellationToken cancellationToken)
        {
            var guid = info.FolderInitialCacheGuid;
            // Contacts are applied from the local copy, so this step needs no further download
            // after an interruption.
            var contacts = _folderCache.GetFolderInitialCache(guid);
            var added = 0;
            await _contactProcessor.PrepareProcessorCache(cancellationToken);
            // Outdated contacts are removed before the snapshot's contacts are added, after the
            // processor cache is prepared.
            await _contactProcessor.RemoveOutdatedContacts(contacts, info.Folder.Base64EntryId, cancellationToken);
            await _contactProcessor.AddToCantactBook(contacts, info.Folder,
                contact => _onContactsProgress(info.WithContactsSynced(++added)), cancellationToken);
            // The server snapshot is freed before the local copy. A 404 here reaches Walk's
            // handler like any other step.
            await _nativeSyncService.CleanInitFolderCache(guid, cancellationToken);
            _folderCache.RemoveFolderInitialCache(guid);
            // A fresh record in state Complited, with the added count, the current time, the
            // watermark from the snapshot request and Synced status.
            var next = Save(new FolderSyncInfo(info.Folder, added, DateTime.Now, InitialStepState.Complited, null,
                info.LastWatermark, FolderSyncInfo.FolderSyncInfoStatus.Synced));
            _onApplied(next);
            return next;
        }

        private FolderSyncInfo Save(FolderSyncInfo info)
        {
            // Each step is persisted before it returns, so an interruption never loses a finished
            // step.
            _folderSyncInfoStorage.UpdateFolderSyncInfo(new[] { info });
            return info;
        }
    }
}

/*
 * Mirrors the user's server-side contact folders into a container in the device address book, and
 * removes them again when native sync is turned off. StartSyncOrProceedWithRemoval and
 * HandleUpdatedNativeSyncStatus choose between three paths: erasing everything, a first population
 * handed to InitialFolderSyncService (which reports back through the OnFolderCache callbacks), and
 * an incremental pass that pages through each folder's diff by watermark. Each device change is
 * recorded as a NativeItemMap, added as pending to ItemMapManager and written with SyncData. These
 * maps link server item ids to device contact ids, and later updates, deletes and erasure look
 * them up. SyncInfos mirrors the repository's folder rows with a per-folder display status and
 * raises events as steps advance. The flags IsSyncInProgress, IsDeletingCurrentlyInProgress and
 * NativeSyncInDeletionState stop a second sync or erase from starting while one runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.IO;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Services.NativeSync;
using QuabeRia.Apps.Common.Services.NativeSync.Photo;
using QuabeRia.Apps.Common.Http;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Cache;
using QuabeRia.Apps.Common.Services.NativeSync.Diff;
using QuabeRia.Apps.Common.Services.NativeSync.Container;
using QuabeRia.Apps.Common.Services.User;
using Xamarin.Forms;
using QuabeRia.Apps.Common.PlatformServices;
using System.Net.Http;
using QuabeRia.Apps.Common.Services.Reporting;
using Plugin.SecureStorage;

namespace QuabeRia.Apps.Common.Utils
{
    public class NativeSyncFlow
    {
        /// <summary>
        /// Length of the StartSyncDelay grace period: 120 seconds, during which a RemovingContacts
        /// status does not trigger an erase.
        /// </summary>
        private const int SyncFinishSecondsDelay = 120;
        /// <summary>
        /// Backing field; assign through CurrentNativeSyncStatus so listeners are notified.
        /// </summary>
        private NativeSyncStatus _currentNativeSyncStatus;

        /// <summary>
        /// StartNativeSync replaces this at the start of every run, so CancelNativeSync only
        /// reaches the run linked to the current instance.
        /// </summary>
        private CancellationTokenSource GlobalSyncCancellationTokenSource = new CancellationTokenSource();
        /// <summary>
        /// CancelAnyJob cancels this. Both StartNativeSync and EraseAllContacts replace it with a
        /// fresh source, so a cancel reaches only the most recently created one.
        /// </summary>
        private CancellationTokenSource UnsyncCancellationToken = new CancellationTokenSource();

        private readonly NativeSyncInfoRepository Repository;
        private readonly IDiffFolderRepository DiffFolderRepository;
        private readonly ItemMapManager ItemMapManager;
        private readonly IUserStorage UserStorage;
        private readonly UserService UserService;
        /// <summary>
        /// Per-folder display state kept for listeners. Several methods assign a new list rather
        /// than editing this one in place.
        /// </summary>
        private List<FolderSyncInfo> SyncInfos = new List<FolderSyncInfo>();

        private readonly InitialFolderSyncService InitialFolderSyncService;

        private readonly PhotoService PhotoService;
        private readonly IContainerDelegate ContainerDelegate;
        private readonly IDeviceContactsService DeviceContactsService;

        private readonly INativeSyncService HttpNativeSyncService;

        /// <summary>
        /// Makes a second EraseAllContacts call return Skip. It is cleared only by OnDisablinFailed
        /// or OnCleanedAfterAccountDeactivation.
        /// </summary>
        public bool IsDeletingCurrentlyInProgress = false;
        /// <summary>
        /// Makes StartNativeSync return Skip while a run is active. EraseAllContacts spins until it
        /// is false before touching device contacts.
        /// </summary>
        public bool IsSyncInProgress;
        /// <summary>
        /// True while the StartSyncDelay timer runs. While it is set, a RemovingContacts status
        /// does not start an erase from StartSyncOrProceedWithRemoval or
        /// HandleUpdatedNativeSyncStatus.
        /// </summary>
        public bool IsAdditionalTimeInProgress = false;

        /// <summary>
        /// Set from the user's status in HandleUpdatedNativeSyncStatus, and set to true by
        /// EnableNativeSync.
        /// </summary>
        public bool CanTriggerSync = true;

        /// <summary>
        /// Set when EraseAllContacts begins and cleared on failure or after cleanup. While it is
        /// true, StartSyncOrProceedWithRemoval routes to the erase path whatever the user's status.
        /// </summary>
        private bool _NativeSyncInDeletionState = false;
        private CancelableTimer additionalDelayTimer;
        /// <summary>
        /// Becomes true once any diff page produces item maps, and only FinishSync clears it. After
        /// a failed or cancelled run it stays true, so the next incremental run skips the
        /// clean-check shortcut and processes every completed folder.
        /// </summary>
        private bool HasAnyChangesInCurrentSync = false;

        /// <summary>
        /// Resolved through DependencyService on first use instead of in the constructor.
        /// </summary>
        private Lazy<IBackgroundExecutor> LargeTaskExecutorHolder =
            new Lazy<IBackgroundExecutor>(() => DependencyService.Get<IBackgroundExecutor>());

        private IBackgroundExecutor LargeTaskExecutor => LargeTaskExecutorHolder.Value;

        /// <summary>
        /// Builds an InitialFolderSyncService whose progress callbacks are this class's
        /// OnFolderCache handlers, with a RealContactProcessor that loads photos through
        /// LoadPhotoIfNeededOrNull and a folder-deleted callback that ends in OnFolderDeleted.
        /// Folder rows and the container are loaded only when a user is already stored; otherwise
        /// SyncInfos stays empty until ReloadFolders or a sync fills it.
        /// </summary>
        public NativeSyncFlow(
            IDeviceContactsService deviceContactsService,
            ItemMapManager itemMapManager,
            IDiffFolderRepository diffFolderRepository,
            PhotoService photoService,
            IFolderCache folderCache,
            IFolderSyncInfoStorage folderSyncInfoStorage,
            IUserStorage userStorage,
            UserService userService,
            INativeSyncService httpNativeSyncService,
            IContainerDelegate containerDelegate,
            NativeSyncInfoRepository nativeSyncInfoRepository)
        {
            ItemMapManager = itemMapManager;
            DiffFolderRepository = diffFolderRepository;
            PhotoService = photoService;
            DeviceContactsService = deviceContactsService;
            HttpNativeSyncService = httpNativeSyncService;
            UserStorage = userStorage;
            UserService = userService;

            ContainerDelegate = containerDelegate;
            Repository = nativeSyncInfoRepository;
            InitialFolderSyncService = new InitialFolderSyncService(
                httpNativeSyncService,
                folderCache,
                new RealContactProcessor(deviceContactsService, LoadPhotoIfNeededOrNull, itemMapManager),
                folderSyncInfoStorage,
                OnFolderCachePreRequest,
                OnFolderCacheRequested,
                OnFolderCachePreDownload,
                OnFolderCacheDownloaded,
                OnFolderCacheApplied,
                OnFolderContactsProgressChanged,
                syncInfo => OnFolderDeleted(syncInfo.Folder)
            );

            var user = UserStorage.GetUser();
            if (user != null)
            {
                SyncInfos = Repository.GetFoldersSyncList()
                    .ToList();
                InitContainer(user);
            }
            
        }
        
        public delegate void OnNativeSyncStateChanged();

        /// <summary>
        /// Every assignment raises OnNativeSyncStateUpdated, even when the value is unchanged.
        /// </summary>
        public NativeSyncStatus CurrentNativeSyncStatus
        {
            get => _currentNativeSyncStatus;
            set
            {
                _currentNativeSyncStatus = value;
                OnNativeSyncStateUpdated?.Invoke();
            }
        }
        public delegate void OnFolderStateChanged(FolderSyncInfo info);

        /// <summary>
        /// Returns the list current at the moment of the read. SyncInfos is reassigned in several
        /// places, so a caller that keeps the returned reference can miss later changes.
        /// </summary>
        public IReadOnlyList<FolderSyncInfo> FolderSyncInfos => SyncInfos;

        public event OnFolderStateChanged OnFolderProcessingCallback;
        public event OnFolderStateChanged OnFolderProcessedCallback;
        public event OnFolderStateChanged OnFolderCacheStateChangedCallback;
        public event OnFolderStateChanged OnFolderDeletingCallback;
        public event OnFolderStateChanged OnFolderDeletedCallback;

        public event OnNativeSyncStateChanged onSyncStarted;
        public event OnNativeSyncStateChanged onAdditionalSyncDelayStarted;
        public event OnNativeSyncStateChanged onAdditionalSyncDelayFinished;
        public event OnNativeSyncStateChanged onSyncFinished;
        public event OnNativeSyncStateChanged OnDeletionStarted;
        public event OnNativeSyncStateChanged OnDeletionFinished;
        public event OnNativeSyncStateChanged OnDeletionErrorOccured;
        public event OnNativeSyncStateChanged OnNativeSyncEnabled;
        public event OnNativeSyncStateChanged OnNativeSyncDisabled;
        public event OnNativeSyncStateChanged OnNativeSyncDisablingStarted;
        public event OnNativeSyncStateChanged OnNativeSyncStateUpdated;

        public event Action<NativeSyncResult> OnStartSyncResult;
        public event Action<NativeSyncResult> OnDisablingResult;

        public event Action OnSyncCancelled;

        public bool NativeSyncInDeletionState
        {
            get
            {
                return _NativeSyncInDeletionState;
            }
            private set
            {
                _NativeSyncInDeletionState = value;
            }
        }

        /// <summary>
        /// Asks the container delegate each time instead of caching the answer, so a container
        /// removed mid-run is noticed by the next check.
        /// </summary>
        private bool HasCurrentContainer() => ContainerDelegate.IsContainerAvailable();

        /// <summary>
        /// Entry point that first requests contacts permission and refreshes the stored user.
        /// Without a user or permission it returns Disabled. Otherwise it picks erase, sync, or a
        /// plain flush of pending item maps, in that priority.
        /// </summary>
        public async Task<NativeSyncResult> StartSyncOrProceedWithRemoval(CancellationToken cancellationToken, string folderCacheGuid=null)
        {
            var hasPermission = await DeviceContactsService.RequestContactsPermissionIfNeeded();
            var user = await UserService.LoadUserAndStore();
            if (user == null || !hasPermission)
                return new NativeSyncResult.Disabled();

            // Erase wins when a deletion is already under way, or when the server says
            // RemovingContacts and the StartSyncDelay grace period is not running.
            if (NativeSyncInDeletionState ||
                (user.NativeSyncStatus == NativeSyncStatus.RemovingContacts && !IsAdditionalTimeInProgress))
            {
                Log.D("NS Flow","EraseAllContacts");
                return await EraseAllContacts(cancellationToken);
            }

            // Only a licensed, allowed user with status Enabled and an available device container
            // gets a sync. A non-empty folderCacheGuid turns the run into checkCacheOnly, which
            // skips the first-population work.
            if (user.NativeSyncStatus == NativeSyncStatus.Enabled
                && user.Licensed
                && HasCurrentContainer()
                && user.NativeSyncAllowed)
            {
                Log.D("NS Flow","StartNativeSync");
                return await StartNativeSync(!string.IsNullOrEmpty(folderCacheGuid),cancellationToken);
            }

            // When no sync is allowed, item maps left pending from earlier work are still written
            // before Disabled is returned.
            Log.D("NS Flow", "TryToSavePandingItemMapsIfAny");
            await TryToSavePandingItemMapsIfAny(cancellationToken);
            return new NativeSyncResult.Disabled();
        }

        /// <summary>
        /// Stops both a running sync and a running erase, each through its current cancellation
        /// source.
        /// </summary>
        public void CancelAnyJob()
        {
            CancelNativeSync();
            UnsyncCancellationToken.Cancel();
        }

        public void ReloadFolders()
        {
            // Replaces the in-memory list with the repository rows; the display statuses held in
            // the old list are not carried over.
            SyncInfos = Repository.GetFoldersSyncList().ToList();
        }

        /// <summary>
        /// Restores the current container after a restart. Only when the repository has none does
        /// it look up the id saved in secure storage under "ContainerId" plus the user's AzureId.
        /// It is stored only if the device still has a container with that id.
        /// </summary>
        private void InitContainer(User user)
        {
            var container = Repository.GetCurrentContainer();
            if (container == null)
            {
                string identifier = CrossSecureStorage.Current.GetValue("ContainerId" + user.AzureId, null);
                Container deviceContainer = DeviceContactsService.ContainerWithId(identifier);
                if (deviceContainer != null)
                    Repository.SetCurrentContainer(user,deviceContainer);
            }
        }

        /// <summary>
        /// Reacts to a user status pushed from the server. statusChangedToEnabled compares against
        /// CurrentNativeSyncStatus before it is overwritten further down. Exceptions are logged and
        /// swallowed, so callers never see a failure.
        /// </summary>
        public async Task HandleUpdatedNativeSyncStatus(User user, CancellationToken cancellationToken)
        {
            try
            {
                CanTriggerSync = user.NativeSyncStatus == NativeSyncStatus.Enabled;
                bool statusChangedToEnabled = CurrentNativeSyncStatus != NativeSyncStatus.Enabled && user.NativeSyncStatus == NativeSyncStatus.Enabled;
                var hasPermission = await DeviceContactsService.RequestContactsPermissionIfNeeded();
                // The container vanished while sync was Enabled and permission is still granted.
                // The running sync is stopped and all synced contacts are erased instead of
                // applying the new status.
                if(!HasCurrentContainer() && CurrentNativeSyncStatus == NativeSyncStatus.Enabled && hasPermission)
                {
                    CancelNativeSync();
                    await EraseAllContacts(cancellationToken);
                    return;
                } else
                {
                    // When sync is newly enabled and no container is chosen yet, the first legal
                    // device container is taken.
                    if(statusChangedToEnabled && DeviceContactsService.HasLegalContainers() && !HasCurrentContainer())
                    {
                        var container = DeviceContactsService.GetLegalContainers().FirstOrDefault();
                        Repository.SetCurrentContainer(user,container);
                    }

                    // Newly enabled without permission or without any usable container: the status
                    // is pushed back to the server as Disabled.
                    if((!hasPermission || !HasCurrentContainer()) && statusChangedToEnabled) {
                        // The saved Disabled is the status now; the user's Enabled must not replace it.
                        await SaveNativeSyncState(NativeSyncStatus.Disabled, cancellationToken);
                        return;
                    }
                }
                // Reached only when the early branches did not return, so the local status follows
                // the server's from here on.
                CurrentNativeSyncStatus = user.NativeSyncStatus;

                // An unlicensed user keeps the new status, but any running sync is cancelled and
                // nothing else is started.
                if (!user.Licensed)
                {
                    CancelNativeSync();
                    return;
                }
                if(!HasCurrentContainer())
                    return;

                // RemovingContacts always stops a running sync. The erase itself waits when the
                // grace timer is running; the timer's own callback erases when it ends.
                if (user.NativeSyncStatus == NativeSyncStatus.RemovingContacts)
                {
                    CancelNativeSync();
                    if (!IsAdditionalTimeInProgress)
                    {
                        await EraseAllContacts(cancellationToken);
                    }
                }
                else if (statusChangedToEnabled)
                {
                    // A sync is started only on a transition into Enabled. A repeated Enabled push
                    // does nothing here.
                    OnNativeSyncEnabled?.Invoke();
                    await StartNativeSync(cancellationToken);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, false);
            }
        }

        /// <summary>
        /// Cancels the source the current run is linked to and notifies listeners, even when no run
        /// is active.
        /// </summary>
        public void CancelNativeSync()
        {
            GlobalSyncCancellationTokenSource.Cancel();
            OnSyncCancelled?.Invoke();
        }

        /// <summary>
        /// Public form always does the full sync; only StartSyncOrProceedWithRemoval can request
        /// checkCacheOnly.
        /// </summary>
        public async Task<NativeSyncResult> StartNativeSync(CancellationToken cancellationToken)
        {
           return  await StartNativeSync(false, cancellationToken);
        }

        /// <summary>
        /// Core sync. It refreshes the folder list from the server, drops folders that disappeared,
        /// renames device folders, then takes one of three paths: a first-install fast path, an
        /// incremental watermark pass, or a first population. All paths share one token linked to
        /// the caller's token and the global source.
        /// </summary>
        private async Task<NativeSyncResult> StartNativeSync(bool checkCacheOnly, CancellationToken cancellationToken)
        {

            NativeSyncResult result = new NativeSyncResult.Success(false);
            // IsSyncInProgress is set below only after both guards pass, so a skipped call never
            // changes it.
            if (IsSyncInProgress)
                return new NativeSyncResult.Skip();

            var user = UserStorage.GetUser();
            if (user == null)
            {
                return new NativeSyncResult.Skip();
            }

            IsSyncInProgress = true;
            GlobalSyncCancellationTokenSource = new CancellationTokenSource();
            UnsyncCancellationToken = new CancellationTokenSource();
            // Linked to the fresh global source, so CancelNativeSync stops this run (and an
            // earlier cancel does not).
            var composedToken = CancellationTokenSource.CreateLinkedTokenSource(GlobalSyncCancellationTokenSource.Token, cancellationToken);
            var composedCancellationToken = composedToken.Token;
            onSyncStarted?.Invoke();
            try
            {
                // Order matters here. Removed folders are erased from the device before
                // UpdateFolderList replaces the repository rows, because
                // ClearDeletedFoldersIfAnyFrom reads the old rows to find them.
                var folders = await UserService.FetchFoldersList();
                await ClearDeletedFoldersIfAnyFrom(folders, composedCancellationToken);
                await CheckFoldersForRename(folders, composedCancellationToken);
                // Counted before UpdateFolderList, so 0 means no folder was known locally before
                // this run.
                var prevCount = Repository.FoldersCount();

                Repository.UpdateFolderList(folders);

                Repository.FetchFolderListFromCache();
                
                // The page shows every folder; the ones still waiting for their first sync are
                // kept apart.
                SyncInfos = Repository.GetFoldersSyncList().ToList();
                var pendingInfos = SyncInfos
                    .Where(it => it.InitialStepState == InitialStepState.Pending || it.InitialStepState == InitialStepState.Preparing)
                    .ToList();
                // Folders in the Preparing state are those whose initial cache still has to be
                // applied; they are shown as Waiting.
                var syncInfoToBeCached = pendingInfos.Where(it => it.InitialStepState == InitialStepState.Preparing).Select(it=>it.WithSyncStatus(FolderSyncInfo.FolderSyncInfoStatus.Waiting)).ToList();

                // First-install fast path, taken only when nothing was known before and every
                // server folder is Preparing. For example, 3 server folders all Preparing with
                // prevCount 0. Each folder's repopulation is started without being awaited, and
                // the method returns at once. The final block is skipped, so OnStartSyncResult and
                // onSyncFinished are not raised for this path.
                if(prevCount==0 && syncInfoToBeCached.Count==folders.Count)
                {
                    CurrentNativeSyncStatus = NativeSyncStatus.Enabled;
                    foreach(var info in syncInfoToBeCached)
                    {
                        UpdateSyncInfoList(info);
#pragma warning disable CS4014
                        InitialFolderSyncService.RepopulateInitialForDeviceFolder(info, composedCancellationToken);
#pragma warning restore CS4014
                    }
                    IsSyncInProgress = false;
                    return new NativeSyncResult.Success(false);
                }


                    // Read from the user loaded at the start of the run, not from
                    // CurrentNativeSyncStatus.
                    NativeSyncStatus syncStatus = user.NativeSyncStatus;

                // This branch handles incremental sync. It only runs once the initial population
                // is recorded on the user and the status is Enabled or UpdateAvaliable.
                if (user.NativeSyncInitialized && (syncStatus == NativeSyncStatus.Enabled || syncStatus == NativeSyncStatus.UpdateAvaliable))
                {
                    // Only folders whose first sync completed take part in the watermark pass;
                    // pending ones go through RepopulateFolders below.
                    var foldersToProceed = Repository
                        .GetFoldersSyncList()
                        .Where(it => it.InitialStepState == InitialStepState.Complited)
                        .ToList();

                    // Shortcut when the previous run made no changes: one server call says whether
                    // anything changed since the last sync. For example, with hasUpdate IsClean
                    // and a folder whose LastSynced equals user.LastSyncDate, that folder is
                    // dropped. If hasUpdate is anything else, no folder is dropped.
                    if (!HasAnyChangesInCurrentSync)
                    {
                        var hasUpdate = await HttpNativeSyncService.HasUpdatedContactFolders(composedCancellationToken);
                        foldersToProceed.RemoveAll(info => info.LastSynced == user.LastSyncDate && hasUpdate == LocalNativeSyncStatus.IsClean);
                    }

                    // Pushes Enabled to the server before any device change. If that fails,
                    // SaveNativeSyncState throws SyncErrorOccured and the run ends as Failed.
                    await EnableNativeSync(composedCancellationToken);

                    // A folder added after the first sync gets its own first sync here.
                    await InitialFolderSyncService.RepopulateFolders(pendingInfos, composedCancellationToken);

                    // Nothing left to page through: the run finishes as a success without changes,
                    // and no ProceedNativeSync call is made.
                    if (!foldersToProceed.Any())
                    {
                        CurrentNativeSyncStatus = NativeSyncStatus.Enabled;
                        FinishSync();
                        result = new NativeSyncResult.Success(false);
                    }
                    else
                    {
                        // ProceedNativeSync is called before the folders are paged; the pages are
                        // then read from DiffFolderRepository.
                        await HttpNativeSyncService.ProceedNativeSync(composedCancellationToken);
                        await SyncFoldersUsingWatermark(foldersToProceed, composedCancellationToken);
                        FinishSync();
                        result = new NativeSyncResult.Success(true);
                    }
                }
                else if((user.NativeSyncInitialized==false && syncStatus == NativeSyncStatus.Enabled) || pendingInfos.Any())
                {
                     
                     var  cachedFolderInfo = pendingInfos;

                    // With checkCacheOnly, no server or device work is done; the pending folders
                    // are only counted into the result and the display list is refreshed.
                    if (!checkCacheOnly)
                    {
                        // Pending item maps are written before and after repopulation, so the maps
                        // created for the new folders are stored before Enabled is saved.
                        await ItemMapManager.SyncData(composedCancellationToken);
                        await EnableNativeSync(composedCancellationToken);
                        Log.D("PopulatingAttemt", "Started");
                        await InitialFolderSyncService.RepopulateFolders(cachedFolderInfo, composedCancellationToken);
                        Log.D("PopulatingAttemt", "Ended");
                        await ItemMapManager.SyncData(composedCancellationToken);
                        await SaveNativeSyncState(NativeSyncStatus.Enabled, composedCancellationToken);
                        CurrentNativeSyncStatus = NativeSyncStatus.Enabled;
                        Log.D("NativeSyncFlow", "Folders count: {0}", Repository.FoldersCount());
                        await HttpNativeSyncService.ProceedNativeSync(composedCancellationToken);
                    }
                    
                    // Success(true) means at least one folder was pending for first population,
                    // whether or not checkCacheOnly skipped the work.
                    result = new NativeSyncResult.Success(cachedFolderInfo.Count > 0);
                    FinishSync();
                    
                    
                }
                
            }
            catch (TaskCanceledException error)
            {
                // TaskCanceledException derives from OperationCanceledException, so it is caught
                // first only to log. Cancellation and network failures both end as Skip rather
                // than Failed.
                result = new NativeSyncResult.Skip();
                Log.D("NativeSyncFlow", "NativeSync is interrupted");
            }
            catch (OperationCanceledException error)
            {
                result = new NativeSyncResult.Skip();
            }
            catch (HttpRequestException httpError)
            {
                result = new NativeSyncResult.Skip();
            }
            catch (InsufficientRightsException e)
            {
                result = new NativeSyncResult.InsufficientRights(e);
            }
            catch (Exception error)
            {
                result = new NativeSyncResult.Failed(error);
                Log.Error(error, false);
            }

            // A run that failed, was cancelled or took no branch ends here too, or every later
            // sync would return Skip.
            if (IsSyncInProgress)
            {
                IsSyncInProgress = false;
                onSyncFinished?.Invoke();
            }

            // Raised for every run that passes the guards, except the first-install fast path,
            // which returned earlier.
            OnStartSyncResult?.Invoke(result);
            return result;
        }

        /// <summary>
        /// Processes folders one at a time, each page by page, until the diff reports no more
        /// pages. After every page the watermark and synced count are saved, so an interrupted run
        /// resumes from the last stored watermark.
        /// </summary>
        private async Task SyncFoldersUsingWatermark(IEnumerable<FolderSyncInfo> folderSyncInfos, CancellationToken cancellationToken)
        {
            foreach(var folderInfo in folderSyncInfos)
            {
                OnFolderProcessStarted(folderInfo);
                var hasMorePages = false;
                // Starts from the watermark stored after the last completed page. Each page
                // returns the next watermark, which feeds the following iteration.
                var nextWatermark = folderInfo.LastWatermark;
                do
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Duplicate maps are resolved before every page, because the previous page may
                    // have added maps.
                    await FixDublicateItemMaps(cancellationToken, folderInfo);
                    var itemsMaps = await ItemMapManager.ReadSyncedItemMaps(cancellationToken);
                    var folderItemMaps = itemsMaps.Where(it => folderInfo.Folder.Base64EntryId == it.FolderEntryId);
                    // ToImmutableDictionary throws ArgumentException when two maps share an
                    // ExchangeItemId, so this step depends on the folder's synced maps having one
                    // map per item.
                    var existingItems = folderItemMaps.ToImmutableDictionary(MapToItemKey);
                    var pendingCachedItems = ItemMapManager.ReadPendingItemMaps();
                    // SetItems lets pending, unsaved maps replace synced maps with the same
                    // ExchangeItemId; of several pending maps for one item the last (newest) wins.
                    var existingItemsWithCached = existingItems.SetItems(pendingCachedItems.GroupBy(MapToItemKey).ToDictionary(g => g.Key, g => g.Last()));
                    var folder = folderInfo.Folder;
                    // The lookup is a closure over this page's merged dictionary and returns null
                    // for items with no map, which is what HandleDiffContactFolderItem expects for
                    // a Create.
                    var result = await NativeSyncContacts(cancellationToken,folder, entryId => existingItemsWithCached.GetValueOrDefault(entryId) , nextWatermark);
                    nextWatermark = result.NextWaterMark;
                    hasMorePages = result.MoreAvaliable;
                    // The count is read after the page's SyncData, so it includes the maps this
                    // page just wrote.
                    var contactSynced = Repository.GetSyncedItemMapsCountForFolder(folder.Base64EntryId);

                    OnProceedPartially(folder, contactSynced, result.NextWaterMark);
                }

                while (hasMorePages);
                // Writes any remaining pending maps before the folder is shown as Synced.
                await ItemMapManager.SyncData(cancellationToken);
                OnFolderProcessFinished(folderInfo);
            }
        }

        /// <summary>
        /// Finds synced maps in this folder that share an ExchangeItemId, keeps one per id and
        /// turns the others into Remove maps. Device contacts behind the removed maps are deleted
        /// when they still exist. Nothing is written when the folder has no duplicates.
        /// </summary>
        private async Task FixDublicateItemMaps(CancellationToken cancellationToken, FolderSyncInfo folderInfo) {
            var itemsMaps = await ItemMapManager.ReadSyncedItemMaps(cancellationToken);
            var folderItemMaps = itemsMaps.Where(it => folderInfo.Folder.Base64EntryId == it.FolderEntryId);
            List<NativeItemMap> originalItemMaps = new List<NativeItemMap>();
            List<NativeItemMap> dublicatedItemMaps = new List<NativeItemMap>();
            // The first map seen for each ExchangeItemId goes to originalItemMaps and every later
            // one to dublicatedItemMaps. Only the second list is used, to learn which ids repeat.
            foreach(NativeItemMap itemMap in folderItemMaps) {
                if(originalItemMaps.FirstOrDefault(f => f.ExchangeItemId == itemMap.ExchangeItemId) != null) {
                    dublicatedItemMaps.Add(itemMap);
                } else {
                    originalItemMaps.Add(itemMap);
                }
            }

            if(dublicatedItemMaps.Any()) {
                List<NativeItemMapDublicated> preparedToDeleteItemMap = new List<NativeItemMapDublicated>();
                // Every map with the duplicated id is collected once, the first one seen included.
                // The kept map is then picked from the full set, not by list order.
                foreach(string dublicateExchangeItemId in dublicatedItemMaps.Select(m => m.ExchangeItemId).Distinct()) {
                    foreach (NativeItemMap itemMap in folderItemMaps.Where(w => w.ExchangeItemId == dublicateExchangeItemId))
                    {
                        bool created = DeviceContactsService.IsContactExists(itemMap.DeviceItemId);
                        NativeItemMapDublicated dublicateToDelete = new NativeItemMapDublicated()
                        {
                            Created = created,
                            ItemMap = itemMap
                        };
                        preparedToDeleteItemMap.Add(dublicateToDelete);

                        
                    }
                }

                // The kept map is the first one whose device contact exists, or else the first one
                // of the group. For example, maps with ids d1 (missing), d2 (exists) and d3
                // (exists) keep d2; d3's contact is deleted and both d1 and d3 get Remove maps.
                // Maps that share the kept DeviceItemId are left alone.
                foreach (var duplicates in preparedToDeleteItemMap.GroupBy(g => g.ItemMap.ExchangeItemId)) {
                    NativeItemMapDublicated createdPosibleOriginal = duplicates.FirstOrDefault(w => w.Created);
                    if(createdPosibleOriginal == null) {
                        createdPosibleOriginal = duplicates.FirstOrDefault(w => !w.Created);
                    }
                    foreach(NativeItemMapDublicated notCreatedDublicate in duplicates.Where(w => w.ItemMap.DeviceItemId != createdPosibleOriginal.ItemMap.DeviceItemId)) {
                        if (notCreatedDublicate.Created)
                        {
                            // Only contacts that still exist on the device are deleted; a map
                            // whose contact is already gone just gets its Remove map.
                            DeviceContactsService.DeleteContact(notCreatedDublicate.ItemMap.DeviceItemId);
                        }

                        NativeItemMap removedItemMap = CreateRemovedItemMaps(notCreatedDublicate.ItemMap);
                        await ItemMapManager.AddPending(removedItemMap, cancellationToken);
                    }
                }

                // Writes the Remove maps at once, so the following read of synced maps reflects
                // them.
                await ItemMapManager.SyncData(cancellationToken);
            }
        }

        /// <summary>
        /// Copies the identity fields into a new map marked Remove; the map passed in is not
        /// modified.
        /// </summary>
        private NativeItemMap CreateRemovedItemMaps(NativeItemMap dublicateItemMap) {
            return new NativeItemMap()
            {
                DeviceItemId = dublicateItemMap.DeviceItemId,
                ExchangeItemId = dublicateItemMap.ExchangeItemId,
                FolderEntryId = dublicateItemMap.FolderEntryId,
                DeviceFolderId = dublicateItemMap.DeviceFolderId,
                Action = NativeItemMapAction.Remove,
                Type = NativeItemMapType.Contact
            };
        }

        /// <summary>
        /// Saves Enabled on the server and locally, then reopens triggering and notifies listeners.
        /// A failed save throws before the flag or event changes.
        /// </summary>
        private async Task EnableNativeSync(CancellationToken cancellationToken)
        {
            await SaveNativeSyncState(NativeSyncStatus.Enabled,cancellationToken);
            CanTriggerSync = true;
            OnNativeSyncEnabled?.Invoke();
        }

        /// <summary>
        /// Every stored folder that is missing from the server list is removed from the device and
        /// the repository. The item maps are read once and shared by all removals.
        /// </summary>
        private async Task ClearDeletedFoldersIfAnyFrom(IEnumerable<Models.Folder> newFolders, CancellationToken cancellationToken)
        {
            var newFoldersIds = newFolders.Select(x => x.Base64EntryId);
            var existingInfos = Repository.GetFoldersSyncList();

            var itemsMaps = await ItemMapManager.ReadAllNativeItemMaps(cancellationToken);

            var listToDelete = existingInfos.Where(x => !newFoldersIds.Contains(x.Folder.Base64EntryId));
            foreach (var folderInfo in listToDelete)
            {
                await RemoveFolder(folderInfo, itemsMaps, cancellationToken);
            }
        }

        /// <summary>
        /// For each server folder that already has at least one item map, the device folder found
        /// through the first map is renamed to the current display name. The rename is issued on
        /// every run, changed or not. Folders without maps are skipped.
        /// </summary>
        private async Task CheckFoldersForRename(IReadOnlyList<Models.Folder> newFolders, CancellationToken cancellationToken)
        {
            var itemsMaps = await ItemMapManager.ReadAllNativeItemMaps(cancellationToken);
            foreach (var folder in newFolders)
            {
                var name = folder.DisplayName;
                var identifier = itemsMaps.Where(x => x.FolderEntryId == folder.Base64EntryId).FirstOrDefault()?.DeviceFolderId;
                if (identifier == null)
                {
                    continue;
                }
                DeviceContactsService.RenameFolder(identifier,name);
            }
        }

        /// <summary>
        /// Writes item maps left pending by earlier work; called when sync is not allowed.
        /// </summary>
        private async Task TryToSavePandingItemMapsIfAny(CancellationToken cancellationToken)
        {
            await ItemMapManager.SyncData(cancellationToken);
        }

        /// <summary>
        /// Starts or restarts the grace timer; a running timer is stopped first, so only the newest
        /// one fires. When it fires, it clears the flag and, if the stored user is then
        /// RemovingContacts, runs EraseAllContacts on the background executor.
        /// </summary>
        private void StartSyncDelay()
        {
            additionalDelayTimer?.Stop();
            IsAdditionalTimeInProgress = true;
            onAdditionalSyncDelayStarted?.Invoke();
            additionalDelayTimer = new CancelableTimer(TimeSpan.FromSeconds(SyncFinishSecondsDelay),
                () =>
                {
                    IsAdditionalTimeInProgress = false;
                    onAdditionalSyncDelayFinished?.Invoke();
                    var user = UserStorage.GetUser();
                    if (user.NativeSyncStatus == NativeSyncStatus.RemovingContacts)
                    {
                        LargeTaskExecutor.PerformTask(async cancellationToken => { await EraseAllContacts(cancellationToken); });
                    }
                });
            additionalDelayTimer.Start();
        }

        /// <summary>
        /// The folder list is refreshed before the flag is cleared and onSyncFinished is raised, so
        /// listeners read final statuses.
        /// </summary>
        private void FinishSync()
        {
            LoadFoldersToFinishSync();
            IsSyncInProgress = false;
            onSyncFinished?.Invoke();
            HasAnyChangesInCurrentSync = false;
        }

        /// <summary>
        /// Rebuilds SyncInfos from the repository. Preparing folders are shown as Waiting and every
        /// other folder as Synced.
        /// </summary>
        private void LoadFoldersToFinishSync()
        {
            IEnumerable<FolderSyncInfo> foldersSyncList = SyncInfos;
            try
            {
                foldersSyncList = Repository.GetFoldersSyncList();
            }
            catch (UserLoggedOutException _)
            {
                Log.D("NativeSyncFlow", "Cannot fetch foldelrs from DB. User is logged out.");
            }
            SyncInfos = foldersSyncList.Select(it => it.WithSyncStatus(it.InitialStepState ==  InitialStepState.Preparing ? FolderSyncInfo.FolderSyncInfoStatus.Waiting :  FolderSyncInfo.FolderSyncInfoStatus.Synced)).ToList();
        }

        

        /// <summary>
        /// Deletes every synced contact and device folder, then the container, and sets the server
        /// status to Disabled. The deletion flag is set before the re-entry check, so a second call
        /// returns Skip while StartSyncOrProceedWithRemoval keeps routing here. Failures are turned
        /// into a result, not thrown.
        /// </summary>
        public async Task<NativeSyncResult> EraseAllContacts(CancellationToken cancellationToken)
        {
            NativeSyncInDeletionState = true;
            if (IsDeletingCurrentlyInProgress)
            {
                return new NativeSyncResult.Skip();
            }
            IsDeletingCurrentlyInProgress = true;
            // A fresh source, linked with the caller's token, lets CancelAnyJob stop this erase
            // without reusing a source that was already cancelled.
            UnsyncCancellationToken = new CancellationTokenSource();
            var isSuccessful = false;

            NativeSyncResult result = new NativeSyncResult.Success(false);
            
            var unsyncCancellationToken = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, UnsyncCancellationToken.Token);

            var cachedUser = UserStorage.GetUser();
            try
            {
                // RemovingContacts is saved on the server before any deletion, and only when the
                // user is not already in that state. If saving fails, nothing is deleted.
                if (cachedUser.NativeSyncStatus != NativeSyncStatus.RemovingContacts)
                {
                    OnNativeSyncDisablingStarted?.Invoke();
                    await SaveNativeSyncState(NativeSyncStatus.RemovingContacts, unsyncCancellationToken.Token);

                }
                // Every folder is shown as AwaitingDelete before the work starts; RemoveFolder
                // then moves each one to DeleteInProgress and removes it.
                SyncInfos = Repository.GetFoldersSyncList().Select(it=>it.WithSyncStatus(FolderSyncInfo.FolderSyncInfoStatus.AwaitingDelete)).ToList();
                OnDeletionStarted?.Invoke();
                // Blocks the calling thread until a running sync clears IsSyncInProgress, so the
                // sync and the erase never change device contacts at the same time.
                SpinWait.SpinUntil(() => !IsSyncInProgress);
                // Pending maps are written and the initial caches cleaned first, so the map read
                // that follows sees every contact the device holds.
                await ItemMapManager.SyncData(unsyncCancellationToken.Token);
                await InitialFolderSyncService.CleanFolderInitialCache(unsyncCancellationToken.Token);
                var itemsMaps = await ItemMapManager.ReadAllNativeItemMaps(unsyncCancellationToken.Token);
                var folders = Repository.GetFoldersSyncList();
                foreach (var folder in folders)
                {
                    await RemoveFolder(folder, itemsMaps, unsyncCancellationToken.Token);
                }
                
                isSuccessful = true;

            }
            catch (Exception ex)
            {
                // Request and network failures and other errors give Failed, and only unexpected
                // errors are logged. Cancellation gives Interrupted. In every case the flags are
                // reset, so a later call can retry.
                if (ex is RequestFailedException || ex is HttpRequestException)
                {
                    result = new NativeSyncResult.Failed(ex);
                }
                else if (ex is OperationCanceledException)
                {
                    result = new NativeSyncResult.Interrupted();
                }
                else
                {
                    result = new NativeSyncResult.Failed(ex);
                    Log.Error(ex, false);
                }
                OnDisablinFailed();
            }

            // A cancelled erase does not write the Remove maps that were added before it stopped;
            // they stay pending.
            if (!unsyncCancellationToken.IsCancellationRequested)
            {
                await ItemMapManager.SyncData(unsyncCancellationToken.Token);
            }
            // Only a complete erase deletes the container and reports Disabled; a failed one keeps
            // the container for a retry.
            if(isSuccessful) {
                await OnCleanedAfterAccountDeactivation(cachedUser, unsyncCancellationToken.Token);
            }
            
            OnDisablingResult?.Invoke(result);
            Log.D("NS Flow", "Disabling fisnished: {0}", result);

            return result;
        }

        /// <summary>
        /// Changes the status on the server first, then CurrentNativeSyncStatus (raising
        /// OnNativeSyncStateUpdated), then the stored user. Any failure, cancellation included, is
        /// rethrown as SyncErrorOccured naming the target status; the original exception is not
        /// attached.
        /// </summary>
        private async Task SaveNativeSyncState(NativeSyncStatus nativeSyncStatus, CancellationToken cancellationToken)
        {
            try
            {
                await HttpNativeSyncService.ChangeNativeSyncStatus(cancellationToken, nativeSyncStatus);
                CurrentNativeSyncStatus = nativeSyncStatus;
                UserStorage.UpdateCurrent(user =>
                {
                    user.NativeSyncStatus = nativeSyncStatus;
                    return user;
                });
            }
            catch (Exception)
            {
                throw new SyncErrorOccured("Failed to change sync status to " + nativeSyncStatus);
            }
        }

        /// <summary>
        /// Same as SaveNativeSyncState, but every failure is ignored; used where the erase has
        /// already succeeded.
        /// </summary>
        private async Task SaveNativeSyncStateSafe(NativeSyncStatus nativeSyncStatus, CancellationToken cancellationToken)
        {
            try
            {
                await SaveNativeSyncState(nativeSyncStatus, cancellationToken);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Refreshes the folder list, notifies listeners and clears both deletion flags, so
        /// StartSyncOrProceedWithRemoval no longer forces the erase path.
        /// </summary>
        private void OnDisablinFailed()
        {
            LoadFoldersToFinishSync();
            OnDeletionErrorOccured?.Invoke();
            IsDeletingCurrentlyInProgress = false;
            NativeSyncInDeletionState = false;
        }

        /// <summary>
        /// Removes one folder from the device, the item maps and the repository. Device deletions
        /// run only while a container exists, but the maps and repository rows are removed either
        /// way.
        /// </summary>
        private async Task RemoveFolder(FolderSyncInfo folderInfo, IReadOnlyList<NativeItemMap> itemsMaps, CancellationToken cancellationToken)
        {
            var folder = folderInfo.Folder;
            OnFolderDeletionStarted(folderInfo);
            // Only maps not already marked removed count. Contact ids are made distinct, so a
            // contact mapped twice is deleted once.
            var notRemovedItems = ItemMapsUtils.FilterOnlyNotRemovedContacts(itemsMaps);
            var itemsToDelete = notRemovedItems.Where(map => map.FolderEntryId == folder.Base64EntryId);
            var identifiers = itemsToDelete.Select(map => map.DeviceItemId).Distinct();
            if (identifiers != null && identifiers.Any() && HasCurrentContainer())
            {
                DeviceContactsService.DeleteContacts(identifiers.ToList());
            }

            // The device folder id comes from the first matching map; a folder with no maps has
            // none, and no device folder is deleted.
            var folderId = itemsToDelete.FirstOrDefault()?.DeviceFolderId;
            if (folderId != null && HasCurrentContainer())
                DeviceContactsService.DeleteFolder(folderId);
            if (itemsToDelete.Any())
            {
                // The Action change runs lazily when AddPendingCollection enumerates the sequence,
                // and it changes the map objects from the shared itemsMaps list in place.
                var mapsToDelete = itemsToDelete.Select(x =>
                {
                    x.Action = NativeItemMapAction.Remove;
                    return x;
                });
                await ItemMapManager.AddPendingCollection(mapsToDelete, cancellationToken);
            }

            // Only a folder in the Downloaded state still owns a stored initial cache that needs
            // to be removed.
            if (folderInfo.InitialStepState == InitialStepState.Downloaded) {
                Repository.RemoveFolderInitialCache(folderInfo.FolderInitialCacheGuid);
            }
            Repository.Remove(folder);
            OnFolderDeleted(folder);
        }

        /// <summary>
        /// Cache progress callbacks from InitialFolderSyncService. Each one maps a stage to a
        /// display status, patches SyncInfos and raises OnFolderCacheStateChangedCallback. This one
        /// maps the start of a download to DownloadingCache.
        /// </summary>
        private void OnFolderCachePreDownload(FolderSyncInfo folderSyncInfo) {
            var updatedFolderInfo = folderSyncInfo.WithSyncStatus(FolderSyncInfo.FolderSyncInfoStatus.DownloadingCache);
            UpdateSyncInfoList(updatedFolderInfo);
            OnFolderCacheStateChangedCallback?.Invoke(updatedFolderInfo);
        }

        private void OnFolderCacheDownloaded(FolderSyncInfo folderSyncInfo) {
            FolderSyncInfo updatedFolderInfo = folderSyncInfo.WithSyncStatus(FolderSyncInfo.FolderSyncInfoStatus.ApplyingCache);
            UpdateSyncInfoList(updatedFolderInfo);
            OnFolderCacheStateChangedCallback?.Invoke(updatedFolderInfo);
        }

        /// <summary>
        /// Both the pre-request and the requested stage show PreparingCache.
        /// </summary>
        private void OnFolderCachePreRequest(FolderSyncInfo folderSyncInfo) {
            FolderSyncInfo updatedFolderInfo = folderSyncInfo.WithSyncStatus(FolderSyncInfo.FolderSyncInfoStatus.PreparingCache);
            UpdateSyncInfoList(updatedFolderInfo);
            OnFolderCacheStateChangedCallback?.Invoke(updatedFolderInfo);
        }

        private void OnFolderCacheRequested(FolderSyncInfo folderSyncInfo) {
            FolderSyncInfo updatedFolderInfo = folderSyncInfo.WithSyncStatus(FolderSyncInfo.FolderSyncInfoStatus.PreparingCache);
            UpdateSyncInfoList(updatedFolderInfo);
            OnFolderCacheStateChangedCallback?.Invoke(updatedFolderInfo);
        }

        /// <summary>
        /// A folder whose cache is applied is shown as Synced, as after a watermark pass.
        /// </summary>
        private void OnFolderCacheApplied(FolderSyncInfo folderSyncInfo) {
            FolderSyncInfo updatedFolderInfo = folderSyncInfo.WithSyncStatus(FolderSyncInfo.FolderSyncInfoStatus.Synced);
            UpdateSyncInfoList(updatedFolderInfo);
            OnFolderCacheStateChangedCallback?.Invoke(updatedFolderInfo);
        }

        /// <summary>
        /// Replaces the entry with the same Base64EntryId. An update for a folder missing from the
        /// list is dropped, and no entry is added.
        /// </summary>
        private void UpdateSyncInfoList(FolderSyncInfo updatedFolderInfo) {
            int index = SyncInfos.FindIndex(info => info.Folder.Base64EntryId == updatedFolderInfo.Folder.Base64EntryId);
            if(index != -1 && index < SyncInfos.Count) {
                SyncInfos[index] = updatedFolderInfo;
            }
        }

        /// <summary>
        /// Contact progress is shown the same way as a finished download: as ApplyingCache.
        /// </summary>
        private void OnFolderContactsProgressChanged(FolderSyncInfo folderSyncInfo) {
            OnFolderCacheDownloaded(folderSyncInfo);
        }

        private void OnFolderProcessStarted(FolderSyncInfo folderSyncInfo)
        {
            FolderSyncInfo updatedFolderInfo = folderSyncInfo.WithSyncStatus(FolderSyncInfo.FolderSyncInfoStatus.SyncInProgress);
            UpdateSyncInfoList(updatedFolderInfo);
            OnFolderProcessingCallback?.Invoke(updatedFolderInfo);
        }

        private void OnFolderDeletionStarted(FolderSyncInfo folderSyncInfo)
        {
            FolderSyncInfo updatedFolderInfo = folderSyncInfo.WithSyncStatus(FolderSyncInfo.FolderSyncInfoStatus.DeleteInProgress);
            UpdateSyncInfoList(updatedFolderInfo);
            OnFolderDeletingCallback?.Invoke(updatedFolderInfo);
        }

        /// <summary>
        /// Removes the folder from SyncInfos and passes the last known info to listeners. A folder
        /// not in the list raises nothing.
        /// </summary>
        private void OnFolderDeleted(Models.Folder folder)
        {
            var syncInfo = SyncInfos.FirstOrDefault(info => info.Folder.Base64EntryId == folder.Base64EntryId);
            var index = SyncInfos.IndexOf(syncInfo);
            if (index >= 0)
            {
                SyncInfos.RemoveAt(index);
                OnFolderDeletedCallback?.Invoke(syncInfo);
            }
        }

        private void OnFolderProcessFinished(FolderSyncInfo folderSyncInfo)
        {
            FolderSyncInfo updatedFolderInfo = folderSyncInfo.WithSyncStatus(FolderSyncInfo.FolderSyncInfoStatus.Synced);
            UpdateSyncInfoList(updatedFolderInfo);
            OnFolderProcessedCallback?.Invoke(updatedFolderInfo);
        }

        /// <summary>
        /// Records one finished page: SyncInfos gets a Complited, SyncInProgress entry with the
        /// current time, and the repository stores the count and the watermark to resume from.
        /// </summary>
        private void OnProceedPartially(Models.Folder folder, int contactItems, string nextWatermark)
        {
            var changedInfo = new FolderSyncInfo(folder, contactItems, DateTime.Now, InitialStepState.Complited, null, nextWatermark, FolderSyncInfo.FolderSyncInfoStatus.SyncInProgress);
            UpdateSyncInfoList(changedInfo);
            Repository.Update(folder, contactItems, nextWatermark);
        }

        /// <summary>
        /// Result of one diff page: whether another page follows, and the watermark that requests
        /// it.
        /// </summary>
        private struct PageSyncedResponse
        {
            public PageSyncedResponse(bool moreAvaliable, string nextWaterMark)
            {
                MoreAvaliable = moreAvaliable;
                NextWaterMark = nextWaterMark;
            }
            public bool MoreAvaliable { get; }
            public string NextWaterMark { get; }
        }

        /// <summary>
        /// Pairs a duplicate map with whether its device contact still exists; FixDublicateItemMaps
        /// uses this to choose the map to keep.
        /// </summary>
        private class NativeItemMapDublicated
        {
            public NativeItemMap ItemMap { get; set; }
            public bool Created { get; set; }
        }

        /// <summary>
        /// Applies one diff page to the device. Progress is saved after each item, so a cancelled
        /// page resumes after the last handled item. The page's diff is cleaned and its maps
        /// written only when every item is done.
        /// </summary>
        private async Task<PageSyncedResponse> NativeSyncContacts(
            CancellationToken token, 
            Models.Folder folder,
            Func<string,NativeItemMap> existingItemsProvider,
            string watermark = null)
        {
            var contactsPage = await DiffFolderRepository.ReadContactFolderDiff(folder.Base64EntryId, watermark, token);
            // An empty page ends the folder's loop: MoreAvaliable is false and the returned
            // watermark is stored.
            if (contactsPage.ContactItems.Count == 0)
            {
                return new PageSyncedResponse(false, contactsPage.NextWatermark);
            }
            if (token.IsCancellationRequested) throw new TaskCanceledException();

            var contactItems = contactsPage.ContactItems;
            var currectPageItemMaps = new List<NativeItemMap>(contactItems.Count);
            // Resumes after the last item already processed. For example, with a stored index of 4
            // and 10 items, only indices 5 to 9 are handled.
            for (int index = contactsPage.LastProcessedIndex + 1; index < contactItems.Count; index++)
            {
                var item = contactItems[index];
                NativeItemMap existingItemMap = existingItemsProvider(item.UniqueId);
                if(existingItemMap == null) {
                    // Falls back to maps made earlier on this page, so a Create followed by an
                    // Update or Delete of the same item on one page finds the new contact.
                    existingItemMap = currectPageItemMaps.FirstOrDefault(itemMap => itemMap.ExchangeItemId == item.UniqueId);
                }
                if (token.IsCancellationRequested) throw new TaskCanceledException();
                var resultedItemMaps = await HandleDiffContactFolderItem(folder, item, existingItemMap, token);
                // Saved after the device change and before the maps are added as pending, so a
                // resumed page does not repeat this item's device change.
                await DiffFolderRepository.RememberLastProcessedContact(folder.Base64EntryId, watermark, index, item.UniqueId);
                currectPageItemMaps.AddRange(resultedItemMaps);
                await ItemMapManager.AddPendingCollection(resultedItemMaps, token);
            }
            // Sticky for the whole run; see the field. A page that only hit missing maps adds no
            // maps and leaves it unchanged.
            HasAnyChangesInCurrentSync = HasAnyChangesInCurrentSync || currectPageItemMaps.Count > 0;
            // The diff is cleaned before SyncData; a cancel between the two leaves this page's
            // maps pending and does not re-read the page.
            await DiffFolderRepository.CleanContactFolderDiff(folder.Base64EntryId, watermark);

            if (token.IsCancellationRequested) throw new TaskCanceledException();
            await ItemMapManager.SyncData(token);

            return new PageSyncedResponse(contactsPage.MoreAvaliable, contactsPage.NextWatermark);
        }

        /// <summary>
        /// Turns one diff entry into device changes and the item maps that record them. A skipped
        /// or unmatched entry returns an empty list, so nothing is stored for it.
        /// </summary>
        private async Task<IReadOnlyList<NativeItemMap>> HandleDiffContactFolderItem(Models.Folder folder,
            DiffFolderContactItem item, NativeItemMap existingItemMap, CancellationToken cancellationToken)
        {
            switch (item.Action)
            {
                case SyncActionType.Create:
                    // The item is already mapped, so a repeated Create adds no second contact.
                    if (existingItemMap != null)
                    {
                        break;
                    }

                    var contactToAdd = item.ContactDetails;
                    // The photo stream is disposed right after AddContact, whether or not a photo
                    // was loaded.
                    var photo = await LoadPhotoIfNeededOrNull(folder, contactToAdd, cancellationToken);
                    var result = DeviceContactsService.AddContact(contactToAdd,folder.DisplayName,photo);
                    photo?.Dispose();

                    var addedItemMap = new NativeItemMap
                    {
                        DeviceItemId = result.ContactIdentifier,
                        ExchangeItemId = contactToAdd.UniqueId,
                        FolderEntryId = folder.Base64EntryId,
                        DeviceFolderId = result.FolderIdentifier,
                        Action = NativeItemMapAction.Add,
                        Type = NativeItemMapType.Contact
                    };
                    return new List<NativeItemMap> { addedItemMap };

                // An Update without a map is reported to error tracking and skipped; no contact is
                // created.
                case SyncActionType.Update:
                    if (existingItemMap == null)
                    {
                        ErrorReportService.TrackError("Cannot update the contact {0}: ItemMap does not exist", item.UniqueId);
                        break;
                    }

                    var contactDetails = item.ContactDetails;

                    var photoResult = await PhotoService.LoadPhotoIfNeeded(folder.Base64EntryId, contactDetails, cancellationToken);

                    return HandleContactUpdates(folder, contactDetails, existingItemMap.DeviceItemId,
                        existingItemMap.DeviceFolderId, photoResult);

                // A Delete without a map is reported and skipped. With a map, the Remove map is
                // recorded even when the device contact is already gone.
                case SyncActionType.Delete:
                    if (existingItemMap == null)
                    {
                        ErrorReportService.TrackError("Cannot delete the contact {0}: ItemMap does not exist", item.UniqueId);
                        break;
                    }

                    if (DeviceContactsService.IsContactExists(existingItemMap.DeviceItemId))
                    {
                        DeviceContactsService.DeleteContact(existingItemMap.DeviceItemId);
                    }


                    var deletedItemMap = new NativeItemMap
                    {
                        DeviceItemId = existingItemMap.DeviceItemId,
                        ExchangeItemId = existingItemMap.ExchangeItemId,
                        FolderEntryId = existingItemMap.FolderEntryId,
                        DeviceFolderId = existingItemMap.DeviceFolderId,
                        Action = NativeItemMapAction.Remove,
                        Type = NativeItemMapType.Contact
                    };
                    return new List<NativeItemMap> { deletedItemMap };
            }

            return new List<NativeItemMap>();
        }

        /// <summary>
        /// Maps are keyed by ExchangeItemId, the server-side item id that diff items carry as
        /// UniqueId.
        /// </summary>
        string MapToItemKey(NativeItemMap item)
        {
            return item.ExchangeItemId;
        }

        /// <summary>
        /// Returns only the stream of the photo result, which can be null. Callers dispose it; the
        /// Create path does so right after adding the contact.
        /// </summary>
        private async Task<Stream> LoadPhotoIfNeededOrNull(Models.Folder folder, ContactDetails contact,
            CancellationToken token)
        {
            var result = await PhotoService.LoadPhotoIfNeeded(folder.Base64EntryId, contact, token);
            return result.Stream;
        }

        /// <summary>
        /// Updates the mapped device contact in place; no map changes. If the device contact no
        /// longer exists, it is added again and two maps are returned, Remove for the old device id
        /// then Add for the new one, in that order.
        /// </summary>
        private IReadOnlyList<NativeItemMap> HandleContactUpdates(Models.Folder folder, ContactDetails contact,
            string deviceContactId, string deviceFolderId, Result photoResult)
        {
            try
            {
                DeviceContactsService.UpdateContact(deviceContactId, contact, photoResult.Stream, photoResult.IsSuccess);
                return new List<NativeItemMap>();
            }
            catch (UpdateNonExistentContactException)
            {
                var removedItemMap = new NativeItemMap
                {
                    DeviceItemId = deviceContactId,
                    ExchangeItemId = contact.UniqueId,
                    FolderEntryId = folder.Base64EntryId,
                    DeviceFolderId = deviceFolderId,
                    Action = NativeItemMapAction.Remove,
                    Type = NativeItemMapType.Contact
                };

                var resultedContact = DeviceContactsService.AddContact(contact,folder.DisplayName,photoResult.Stream);
                var addedItemMap = new NativeItemMap
                {
                    DeviceItemId = resultedContact.ContactIdentifier,
                    ExchangeItemId = contact.UniqueId,
                    FolderEntryId = folder.Base64EntryId,
                    DeviceFolderId = resultedContact.FolderIdentifier,
                    Action = NativeItemMapAction.Add,
                    Type = NativeItemMapType.Contact
                };

                return new List<NativeItemMap> { removedItemMap, addedItemMap };
            }
        }

        /// <summary>
        /// Final step of a complete erase: deletes the container, saves Disabled while ignoring
        /// failures, clears both deletion flags and raises OnNativeSyncDisabled and then
        /// OnDeletionFinished.
        /// </summary>
        private async Task OnCleanedAfterAccountDeactivation(User user, CancellationToken cancellationToken) {
            ContainerDelegate.DeleteCurrentContainer(user);
            await SaveNativeSyncStateSafe(NativeSyncStatus.Disabled, cancellationToken);
            NativeSyncInDeletionState = false;
            IsDeletingCurrentlyInProgress = false;
            OnNativeSyncDisabled?.Invoke();
            OnDeletionFinished?.Invoke();
        }
        public static object _lock = new object();
    }
}

/*
 * Backs the native contact sync settings page: a section with the on/off switch, plus optional
 * trigger-sync and iOS container rows, and a section listing the folders being synced. While
 * subscribed it listens to NativeSyncFlow events and copies the flow's state into bindable flags.
 * Most events end in ReloadDataSource, which rebuilds every row on the main thread but at most
 * once per 0.8 seconds. Per-folder progress only updates existing rows in place, and deleted
 * folders are removed from the list in throttled batches. Turning the switch on may first ask for
 * a container, and turning it off goes through a confirmation before the sync controller is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using AsyncAwaitBestPractices.MVVM;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.NativeSync;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.Services.User;
using QuabeRia.Apps.Common.Utils;
using Xamarin.Essentials;
using Xamarin.Forms;
using NativeSync = QuabeRia.Apps.Common.Models.NativeSync;

namespace QuabeRia.Apps.Common.ViewModel
{
    public class NativeSyncSettingsPageViewModel : BaseViewModel
    {
        /// <summary>
        /// Shared store used to read the persisted folder list and current container, and to save
        /// the chosen container.
        /// </summary>
        readonly NativeSyncInfoRepository repository = NativeSyncInfoRepository.Shared;

        readonly IDeviceContactsService ContactsService;
        readonly NativeSyncFlow NativeSyncFlow;
        readonly INativeSyncService HttpNativeSyncService;
        readonly ICachedUserProvider UserProvider;
        /// <summary>
        /// Does the actual enabling and disabling; this class only sets busy flags before calling
        /// it.
        /// </summary>
        INativeSyncController ViewModelNativeSyncDelegate;

        /// <summary>
        /// Null until PreloadInfo finds folders or LoadFoldersToSync succeeds; NotifyFoldersLoaded
        /// passes an empty list instead of null.
        /// </summary>
        List<Folder> cachedFolders;

        /// <summary>
        /// Set by SetupLoadingState and cleared by the sync-finished, deletion-finished and
        /// deletion-error handlers, FallbackToDefaultStateWithEnabled and SubscribeEvents;
        /// BuildSwitcherModel treats it as busy.
        /// </summary>
        bool _isTogglingNativeSync = false;
        public bool IsTogglingNativeSync
        {
            get => _isTogglingNativeSync;
            set
            {
                _isTogglingNativeSync = value;
                OnPropertyChanged(nameof(IsTogglingNativeSync));
            }
        }

        /// <summary>
        /// This flag, HasLicense and HasPermission start true, so BuildSwitcherModel treats them as
        /// met until UpdateNativeSyncState has awaited the permission request and written real
        /// values.
        /// </summary>
        bool _isNativeSyncAllowed = true;
        public bool IsNativeSyncAllowed
        {
            get => _isNativeSyncAllowed;
            set
            {
                _isNativeSyncAllowed = value;
                OnPropertyChanged(nameof(IsNativeSyncAllowed));
            }
        }

        bool _hasLicense = true;
        public bool HasLicense
        {
            get => _hasLicense;
            set
            {
                _hasLicense = value;
                OnPropertyChanged(nameof(HasLicense));
            }
        }

        bool _hasPermission = true;
        public bool HasPermission
        {
            get => _hasPermission;
            set
            {
                _hasPermission = value;
                OnPropertyChanged(nameof(HasPermission));
            }
        }

        bool _hasContainers = false;
        public bool HasContainers
        {
            get => _hasContainers;
            set
            {
                _hasContainers = value;
                OnPropertyChanged(nameof(HasContainers));
            }
        }
        bool _isNativeSyncEnabled = false;
        public bool IsNativeSyncEnabled
        {
            get => _isNativeSyncEnabled;
            set
            {
                _isNativeSyncEnabled = value;
                OnPropertyChanged(nameof(IsNativeSyncEnabled));
            }
        }
        bool _isNativeSyncInProgress = false;
        public bool IsNativeSyncInProgress
        {
            get => _isNativeSyncInProgress;
            set
            {
                _isNativeSyncInProgress = value;
                OnPropertyChanged(nameof(IsNativeSyncInProgress));
            }
        }
        bool _isNativeSyncDeletionInProgress = false;
        public bool IsNativeSyncDeletionInProgress
        {
            get => _isNativeSyncDeletionInProgress;
            set
            {
                _isNativeSyncDeletionInProgress = value;
                OnPropertyChanged(nameof(IsNativeSyncDeletionInProgress));
            }
        }
        bool _additionalTimeInProgress = false;
        public bool AdditionalTimeInProgress
        {
            get => _additionalTimeInProgress;
            set
            {
                _additionalTimeInProgress = value;
                OnPropertyChanged(nameof(AdditionalTimeInProgress));
            }
        }

        /// <summary>
        /// Rebuilds call Replace on this same collection rather than assigning a new one, so the
        /// setter's change notification is not raised by reloads.
        /// </summary>
        BatchObservableCollection<NativeSync.FolderSyncInfoGroup> _dataSource = new BatchObservableCollection<NativeSync.FolderSyncInfoGroup>();
        public BatchObservableCollection<NativeSync.FolderSyncInfoGroup> DataSource
        {
            get => _dataSource;
            set
            {
                _dataSource = value;
                OnPropertyChanged(nameof(DataSource));
            }
        }

        /// <summary>
        /// Assigning a handler calls it at once with cachedFolders as it stands, which is null if
        /// nothing has loaded yet, unlike NotifyFoldersLoaded.
        /// </summary>
        public Action<List<Folder>> OnFoldersLoaded
        {
            get => _onFoldersLoaded;
            set
            {
                _onFoldersLoaded = value;
                _onFoldersLoaded?.Invoke(cachedFolders);
            }
        }
        Action<List<Folder>> _onFoldersLoaded;

        public Action<IReadOnlyList<Container>> ShowContainerSelection;

        /// <summary>
        /// Called without a null check in OnNativeSyncStateChanged, so the page must assign it
        /// before the switch can be turned off.
        /// </summary>
        public Action ShowDisablingConfirmation;

        /// <summary>
        /// These four are replaced on every rebuild and stay null until the first rebuild has run
        /// on the main thread; SetupLoadingState, StartNativeSync and
        /// FallbackToDefaultStateWithEnabled dereference the row models.
        /// </summary>
        NativeSync.FolderSyncInfoGroup switcherSection;
        SwitchModel switcherModel;
        TriggerSyncModel triggerSyncModel;
        NativeSync.FolderSyncInfoGroup foldersSection;

        /// <summary>
        /// DisableNativeSyncCommand takes the user's answer to the disabling confirmation;
        /// SaveSelectedContainerCommand takes the chosen container, or null.
        /// </summary>
        public readonly ICommand DisableNativeSyncCommand;
        public readonly ICommand SaveSelectedContainerCommand;
        public readonly ICommand StartSyncCommand;

        public NativeSyncSettingsPageViewModel(INativeSyncController viewModelNativeSyncDelegate,
                                               IDeviceContactsService contactsService,
                                               ICachedUserProvider userProvider,
                                               NativeSyncFlow nativeSyncFlow)
        {
            DisableNativeSyncCommand = new AsyncCommand<bool>(DisableNativeSync);
            SaveSelectedContainerCommand = new AsyncCommand<Container>(SaveSelectedContainerAndStartSync);
            StartSyncCommand = new AsyncCommand(StartNativeSync);

            ViewModelNativeSyncDelegate = viewModelNativeSyncDelegate;
            ContactsService = contactsService;
            NativeSyncFlow = nativeSyncFlow;
            UserProvider = userProvider;
            // The HTTP service is made here rather than injected; only LoadFoldersToSync uses it.
            HttpNativeSyncService = ServiceFactory.CreateNativeSyncService();

            // State is read once here as well as in SubscribeEvents, so the page has data before
            // it subscribes.
            UpdateNativeSyncState();
            PreloadInfo();
        }

        public override void SubscribeEvents()
        {
            base.SubscribeEvents();

            NativeSyncFlow.OnFolderCacheStateChangedCallback += NativeSyncFlow_OnFolderCacheStateChanged;
            NativeSyncFlow.OnFolderProcessedCallback += NativeSyncFlow_OnFolderProcessed;
            NativeSyncFlow.onSyncFinished += NativeSyncFlow_OnSyncFinished;
            NativeSyncFlow.OnDeletionErrorOccured += NativeSyncFlow_OnDeletionErrorOccured;
            NativeSyncFlow.OnDeletionFinished += NativeSyncFlow_OnDeletionFinished;
            NativeSyncFlow.onSyncStarted += NativeSyncFlow_OnSyncStarted;
            NativeSyncFlow.OnFolderProcessingCallback += NativeSyncFlow_OnFolderProcessingCallback;
            NativeSyncFlow.OnFolderDeletingCallback += NativeSyncFlow_OnFolderDeletingCallback;
            NativeSyncFlow.OnFolderDeletedCallback += NativeSyncFlow_OnFolderDeletedCallback;
            NativeSyncFlow.OnDeletionStarted += NativeSyncFlow_OnDeletionStarted;
            NativeSyncFlow.OnNativeSyncEnabled += NativeSyncFlow_OnNativeSyncEnabled;
            NativeSyncFlow.OnNativeSyncDisablingStarted += NativeSyncFlow_OnNativeSyncDisablingStarted;
            NativeSyncFlow.OnNativeSyncStateUpdated += UpdateNativeSyncState;
            NativeSyncFlow.onAdditionalSyncDelayStarted += NativeSyncFlow_OnAdditionalSyncDelayStarted;
            NativeSyncFlow.onAdditionalSyncDelayFinished += NativeSyncFlow_OnAdditionalSyncDelayFinished;
            NativeSyncFlow.OnDisablingResult += NativeSyncFlow_OnDisablingResult;
            NativeSyncFlow.OnStartSyncResult += NativeSyncFlow_OnStartSyncResult;

            // Flow events raised while unsubscribed were missed, so the flags are copied straight
            // from the flow before the refresh.
            IsNativeSyncEnabled = NativeSyncFlow.CurrentNativeSyncStatus == NativeSyncStatus.Enabled;
            IsNativeSyncInProgress = NativeSyncFlow.IsSyncInProgress;
            AdditionalTimeInProgress = NativeSyncFlow.IsAdditionalTimeInProgress;
            IsNativeSyncDeletionInProgress = NativeSyncFlow.NativeSyncInDeletionState;

            IsTogglingNativeSync = false;
            UpdateNativeSyncState();
            PreloadInfo();
        }

        /// <summary>
        /// Detaches exactly the handlers SubscribeEvents attached; a handler left attached would
        /// keep this view model alive and reacting after the page is gone.
        /// </summary>
        public override void UnSubscribeEvents()
        {
            base.UnSubscribeEvents();

            NativeSyncFlow.OnFolderCacheStateChangedCallback -= NativeSyncFlow_OnFolderCacheStateChanged;
            NativeSyncFlow.OnFolderProcessedCallback -= NativeSyncFlow_OnFolderProcessed;
            NativeSyncFlow.onSyncFinished -= NativeSyncFlow_OnSyncFinished;
            NativeSyncFlow.onSyncStarted -= NativeSyncFlow_OnSyncStarted;
            NativeSyncFlow.OnDeletionErrorOccured -= NativeSyncFlow_OnDeletionErrorOccured;
            NativeSyncFlow.OnDeletionFinished -= NativeSyncFlow_OnDeletionFinished;
            NativeSyncFlow.OnFolderProcessingCallback -= NativeSyncFlow_OnFolderProcessingCallback;
            NativeSyncFlow.OnFolderDeletingCallback -= NativeSyncFlow_OnFolderDeletingCallback;
            NativeSyncFlow.OnFolderDeletedCallback -= NativeSyncFlow_OnFolderDeletedCallback;
            NativeSyncFlow.OnDeletionStarted -= NativeSyncFlow_OnDeletionStarted;
            NativeSyncFlow.OnNativeSyncEnabled -= NativeSyncFlow_OnNativeSyncEnabled;
            NativeSyncFlow.OnNativeSyncDisablingStarted -= NativeSyncFlow_OnNativeSyncDisablingStarted;
            NativeSyncFlow.OnNativeSyncStateUpdated -= UpdateNativeSyncState;
            NativeSyncFlow.onAdditionalSyncDelayStarted -= NativeSyncFlow_OnAdditionalSyncDelayStarted;
            NativeSyncFlow.onAdditionalSyncDelayFinished -= NativeSyncFlow_OnAdditionalSyncDelayFinished;
            NativeSyncFlow.OnDisablingResult -= NativeSyncFlow_OnDisablingResult;
            NativeSyncFlow.OnStartSyncResult -= NativeSyncFlow_OnStartSyncResult;
        }

        /// <summary>
        /// Runs on a background task. During a sync it reads the flow's live list, otherwise the
        /// persisted list. cachedFolders is only replaced when the list is non-empty, so an empty
        /// result keeps the previous folders.
        /// </summary>
        void PreloadInfo()
        {
            Task.Factory.StartNew(() =>
            {
                var syncInfos = NativeSyncFlow.IsSyncInProgress
                    ? NativeSyncFlow.FolderSyncInfos
                    : repository.GetFoldersSyncList();

                var folders = syncInfos.Select(x => x.Folder).ToList();

                if (folders.Any())
                {
                    cachedFolders = folders;
                    Device.BeginInvokeOnMainThread(NotifyFoldersLoaded);
                }

                ReloadDataSource();
            });
        }

        /// <summary>
        /// async void because it is also attached as an event handler. Everything after the
        /// permission request runs once it completes. IsNativeSyncEnabled is only refreshed when
        /// permission is granted and no additional delay is running, so during the delay the switch
        /// keeps the state it last showed.
        /// </summary>
        async void UpdateNativeSyncState()
        {
            var hasPermission = await ContactsService.RequestContactsPermissionIfNeeded();

            HasPermission = hasPermission;
            HasContainers = ContactsService.HasLegalContainers();
            // False when there is no user as well as when the user's flag is off.
            IsNativeSyncAllowed = CurrentApp.User?.NativeSyncAllowed == true;
            if (hasPermission && !NativeSyncFlow.IsAdditionalTimeInProgress)
            {
                IsNativeSyncEnabled = NativeSyncFlow.CurrentNativeSyncStatus == NativeSyncStatus.Enabled;
            }

            IsNativeSyncInProgress = NativeSyncFlow.IsSyncInProgress;

            AdditionalTimeInProgress = NativeSyncFlow.IsAdditionalTimeInProgress;

            HasLicense = !(CurrentApp.User is null) && CurrentApp.User.Licensed;

            ReloadDataSource();
        }

        /// <summary>
        /// Only container availability and the rows are refreshed on resume; permission and license
        /// are not re-read here.
        /// </summary>
        public override void Resume()
        {
            base.Resume();

            HasContainers = ContactsService.HasLegalContainers();

            ReloadDataSource();
        }

        void NativeSyncFlow_OnAdditionalSyncDelayStarted()
        {
            AdditionalTimeInProgress = true;

            ReloadDataSource();
        }

        void NativeSyncFlow_OnAdditionalSyncDelayFinished()
        {
            // A delay-finished event is ignored while a sync is still running, so
            // AdditionalTimeInProgress stays true until a later update clears it.
            if (!IsNativeSyncInProgress)
            {
                AdditionalTimeInProgress = false;

                ReloadDataSource();
            }
        }

        void NativeSyncFlow_OnNativeSyncEnabled()
        {
            IsNativeSyncEnabled = true;

            ReloadDataSource();
        }

        void NativeSyncFlow_OnNativeSyncDisablingStarted()
        {
            // Disabling clears both flags at once, so the switch draws off and the trigger row
            // disappears on the next rebuild.
            IsNativeSyncInProgress = false;
            IsNativeSyncEnabled = false;

            ReloadDataSource();
        }

        void NativeSyncFlow_OnSyncStarted()
        {
            IsNativeSyncInProgress = true;

            ReloadDataSource();
        }

        void NativeSyncFlow_OnSyncFinished()
        {
            IsTogglingNativeSync = false;
            IsNativeSyncInProgress = false;

            ReloadDataSource();
        }

        void NativeSyncFlow_OnDeletionErrorOccured()
        {
            IsTogglingNativeSync = false;
            IsNativeSyncDeletionInProgress = false;

            ReloadDataSource();
        }

        void NativeSyncFlow_OnDeletionStarted()
        {
            IsNativeSyncDeletionInProgress = true;

            ReloadDataSource();
        }

        void NativeSyncFlow_OnFolderCacheStateChanged(FolderSyncInfo folderSyncInfo)
        {
            ReloadDataSource();
        }

        void NativeSyncFlow_OnDeletionFinished()
        {
            IsTogglingNativeSync = false;
            IsNativeSyncDeletionInProgress = false;

            ReloadDataSource();
        }

        /// <summary>
        /// State shared by ReloadDataSource and the deletion batching. A batch removal also stamps
        /// lastUpdatedTime, which delays the next full rebuild. The single timer means scheduling
        /// either one stops whichever is pending.
        /// </summary>
        DateTime lastUpdatedTime = DateTime.MinValue;
        List<NativeSync.FolderSyncInfoListModel> enqueuedDeletions = new List<FolderSyncInfoListModel>();
        double throttleTime = 0.8f; // Sec
        CancelableTimer timer = null;

        void NativeSyncFlow_OnFolderDeletingCallback(FolderSyncInfo info)
        {
            // Rows are matched by entry id, not by reference, because each rebuild creates new row
            // models. The rows may not exist before the first rebuild.
            var item = foldersSection?.FirstOrDefault(x => ((NativeSync.FolderSyncInfoListModel)x).Info.Folder.Base64EntryId == info.Folder.Base64EntryId);
            if (item is null) return;

            ((NativeSync.FolderSyncInfoListModel)item).Info = info;
        }

        /// <summary>
        /// Deleted rows are queued, not removed one by one. If the last update was over 0.8 s ago
        /// the queue is applied now; otherwise the timer restarts. Example: with the last update 2
        /// s earlier, a callback at t=0 removes its row at once and stamps 0. Callbacks at 0.3 and
        /// 0.5 are queued, the timer restarts each time, and both rows go at 1.3.
        /// </summary>
        void NativeSyncFlow_OnFolderDeletedCallback(FolderSyncInfo info)
        {
            var item = foldersSection?.FirstOrDefault(x => ((NativeSync.FolderSyncInfoListModel)x).Info.Folder.Base64EntryId == info.Folder.Base64EntryId);
            if (item is null) return;

            enqueuedDeletions.Add((NativeSync.FolderSyncInfoListModel)item);
            if ((System.DateTime.Now - lastUpdatedTime).TotalSeconds > throttleTime)
            {
                applyEnqueuedBatch();
            }
            else
            {
                if (timer != null) timer.Stop();
                timer = new CancelableTimer(TimeSpan.FromSeconds(throttleTime), applyEnqueuedBatch);
                timer.Start();
            }
        }

        /// <summary>
        /// Removes all queued rows in one RemoveRange call, then stamps the time and empties the
        /// queue so no row is removed twice.
        /// </summary>
        void applyEnqueuedBatch()
        {
            if (timer != null) timer.Stop();
            foldersSection.RemoveRange(enqueuedDeletions);
            lastUpdatedTime = System.DateTime.Now;
            enqueuedDeletions.Clear();
        }

        void NativeSyncFlow_OnFolderProcessingCallback(FolderSyncInfo info)
        {
            // Progress updates are dropped while a deletion runs. Before the first rebuild there
            // are no rows to update. Matching rows get the new info in place, without a rebuild.
            if (IsNativeSyncDeletionInProgress || foldersSection is null) return;
            
            var item = foldersSection.FirstOrDefault(x => ((NativeSync.FolderSyncInfoListModel)x).Info.Folder.Base64EntryId == info.Folder.Base64EntryId);
            if (item != null) ((NativeSync.FolderSyncInfoListModel)item).Info = info;
        }

        void NativeSyncFlow_OnFolderProcessed(FolderSyncInfo info)
        {
            if (IsNativeSyncDeletionInProgress || foldersSection is null) return;

            var item = foldersSection.FirstOrDefault(x => ((NativeSync.FolderSyncInfoListModel)x).Info.Folder.Base64EntryId == info.Folder.Base64EntryId);
            if (item != null) ((NativeSync.FolderSyncInfoListModel)item).Info = info;
        }

        void NativeSyncFlow_OnDisablingResult(NativeSyncResult nativeSyncResult)
        {
        }

        void NativeSyncFlow_OnStartSyncResult(NativeSyncResult nativeSyncResult)
        {
        }

        /// <summary>
        /// The switch is usable only when license, permission, containers and the user's allowance
        /// are all present and no additional delay is running. It shows on while sync is enabled or
        /// while removal is waiting on the delay, and shows busy while toggling, deleting or
        /// syncing.
        /// </summary>
        SwitchModel BuildSwitcherModel()
        {
            var enabled = HasLicense && HasPermission && HasContainers && IsNativeSyncAllowed && !AdditionalTimeInProgress;
            var isOn = IsNativeSyncEnabled || IsWaitingForDelete();
            return new SwitchModel((IsTogglingNativeSync || IsNativeSyncDeletionInProgress) || IsNativeSyncInProgress, isOn, enabled, OnNativeSyncStateChanged);
        }

        /// <summary>
        /// True only while the flow is removing contacts and the additional delay is still running;
        /// in that window the switch ignores taps.
        /// </summary>
        public bool IsWaitingForDelete()
        {
            return (NativeSyncFlow.CurrentNativeSyncStatus == NativeSyncStatus.RemovingContacts && AdditionalTimeInProgress);
        }

        void ReloadDataSource()
        {
            // Calls within 0.8 s of the last update collapse into one rebuild 0.8 s after the last
            // call. Example: calls at 0.1 and 0.5 after an update lead to one rebuild at 1.3.
            if ((System.DateTime.Now - lastUpdatedTime).TotalSeconds < throttleTime)
            {
                if (timer != null) timer.Stop();
                timer = new CancelableTimer(TimeSpan.FromSeconds(throttleTime), ReloadDataSource);
                timer.Start();
            }
            else
            {
                if (timer != null) timer.Stop();
                lastUpdatedTime = System.DateTime.Now;
                // A full rebuild takes rows from the flow's current list, so queued deletions are
                // dropped rather than removed from rows about to be replaced.
                enqueuedDeletions.Clear();

                Device.BeginInvokeOnMainThread(() =>
                {
                    // Every rebuild creates new row models, which is why the folder callbacks look
                    // rows up by entry id.
                    var foldersSyncInfos = NativeSyncFlow.FolderSyncInfos.Select(x => new NativeSync.FolderSyncInfoListModel(x)).ToList();

                    switcherModel = BuildSwitcherModel();

                    switcherSection = new NativeSync.FolderSyncInfoGroup("NATIVE SYNC OPTIONS");
                    switcherSection.Add(switcherModel);

                    foldersSection = new NativeSync.FolderSyncInfoGroup("CONTACT LIST(S) SYNCED");

                    foreach (var i in foldersSyncInfos)
                    {
                        foldersSection.Add(i);
                    }

                    triggerSyncModel = new TriggerSyncModel(IsNativeSyncInProgress, StartSyncCommand);

                    // Unlike the switch, these extra rows ignore the additional delay. The trigger
                    // row also needs the flow to allow triggering, and the container row appears
                    // only on iOS with a signed-in user.
                    var enabled = IsNativeSyncEnabled && HasPermission && HasContainers && HasLicense && IsNativeSyncAllowed;

                    if (enabled && NativeSyncFlow.CanTriggerSync)
                        switcherSection.Add(triggerSyncModel);

                    if (enabled && Device.RuntimePlatform == "iOS" && CurrentApp.User != null)
                    {
                        var container = repository.GetCurrentContainer();
                        var containerModel = new ContainerInfoModel(container);

                        switcherSection.Add(containerModel);
                    }

                    var dataSource = new List<NativeSync.FolderSyncInfoGroup>();

                    dataSource.Add(switcherSection);

                    // The folder list also stays visible while contacts are being deleted, so rows
                    // can disappear as deletion callbacks arrive.
                    if (IsNativeSyncEnabled || IsNativeSyncDeletionInProgress || IsWaitingForDelete())
                    {
                        dataSource.Add(foldersSection);
                    }

                    DataSource.Replace(dataSource);
                });
            }
        }

        void OnNativeSyncStateChanged(bool shouldEnable)
        {
            // Taps are ignored while removal waits on the delay, and only a real change from the
            // current state acts. Enabling either shows the container picker, in which case the
            // sync starts only when SaveSelectedContainerCommand runs, or starts right away.
            if (IsWaitingForDelete()) return;
            if (shouldEnable && !IsNativeSyncEnabled)
            {
                SetupLoadingState();

                var isShown = ShowContainerSelectionIfNeed();

                if (!isShown)
                {
                    // Not awaited: the call runs up to its permission request and the rest
                    // continues later.
                    StartNativeSync();
                }
            }
            else if (!shouldEnable && IsNativeSyncEnabled)
            {
                ShowDisablingConfirmation();
            }
        }

        /// <summary>
        /// Fetches the folders and then reloads the user info. On any failure the page is still
        /// notified, with the previous cachedFolders or an empty list. The token source is never
        /// cancelled.
        /// </summary>
        public async Task LoadFoldersToSync()
        {
            var cancellationToken = new CancellationTokenSource();

            try
            {
                cachedFolders = (await HttpNativeSyncService.GetFolders(cancellationToken.Token)).ToList();
                await CurrentApp.ReloadUserInfo();

                Device.BeginInvokeOnMainThread(NotifyFoldersLoaded);
            }
            catch (Exception)
            {
                Device.BeginInvokeOnMainThread(NotifyFoldersLoaded);
            }
        }

        void NotifyFoldersLoaded()
        {
            if (OnFoldersLoaded is null) return;

            if (cachedFolders != null)
            {
                OnFoldersLoaded(cachedFolders);
            }
            else
            {
                OnFoldersLoaded(new List<Folder>());
            }
        }

        public async Task StartNativeSync()
        {
            // Sync needs contacts access, a license and at least one legal container. Otherwise
            // the flags are reset and the rows rebuilt, so the switch is drawn back as it was.
            var hasAccess = await ContactsService.RequestContactsPermissionIfNeeded();

            // Sync needs contacts access, a license and at least one writable container; otherwise
            // the switch is drawn back as it was.
            if (!(hasAccess && HasLicense) || !HasContainers)
            {
                FallbackToDefaultStateWithEnabled(IsNativeSyncEnabled);
                ReloadDataSource();
                return;
            }

            // The rows are marked busy before the controller is called; this needs at least one
            // completed rebuild, or the row models are null.
            switcherModel.IsBusy = true;
            triggerSyncModel.IsBusy = true;
            IsNativeSyncInProgress = true;

            ViewModelNativeSyncDelegate.EnableAndStart();
        }

        public async Task DisableNativeSync()
        {
            // Without contacts access it returns with no flag or row changed.
            var hasAccess = await ContactsService.RequestContactsPermissionIfNeeded();

            if (!hasAccess)
            {
                return;
            }

            IsNativeSyncDeletionInProgress = true;

            SetupLoadingState();

            ViewModelNativeSyncDelegate.Disable();
        }

        void SetupLoadingState()
        {
            IsTogglingNativeSync = true;
            switcherModel.IsBusy = true;
            triggerSyncModel.IsBusy = true;
        }

        /// <summary>
        /// The switch row is not touched here. Callers follow with ReloadDataSource, which builds a
        /// new switch model from these flags.
        /// </summary>
        void FallbackToDefaultStateWithEnabled(bool enabled)
        {
            IsNativeSyncInProgress = false;
            IsTogglingNativeSync = false;
            IsNativeSyncEnabled = enabled;

            triggerSyncModel.IsBusy = false;
        }

        async Task DisableNativeSync(bool isConfirmed)
        {
            // A declined confirmation sets enabled back to true and rebuilds, so the switch the
            // user turned off is drawn on again.
            if (isConfirmed)
            {
                await DisableNativeSync();
            }
            else
            {
                IsNativeSyncEnabled = true;

                ReloadDataSource();
            }
        }

        bool ShowContainerSelectionIfNeed()
        {
            // On Android no container is chosen or stored, and the sync starts directly.
            if (Device.RuntimePlatform == Device.Android)
            {
                return false;
            }

            var containers = ContactsService.GetLegalContainers();

            // With several containers the picker is shown and the choice is saved later. With
            // exactly one it is saved for the current user here; an empty list makes First throw
            // InvalidOperationException.
            if (containers.Count > 1)
            {
                ShowContainerSelection?.Invoke(containers);

                return true;
            }

            repository.SetCurrentContainer(UserProvider.GetUser(), containers.First());

            return false;
        }

        async Task SaveSelectedContainerAndStartSync(Container selectedContainer)
        {
            // Runs on the thread pool. A null selection resets the switch to off and rebuilds;
            // otherwise the container is saved for the current user before the sync is started.
            await Task.Run(async () =>
            {
                if (selectedContainer is null)
                {
                    FallbackToDefaultStateWithEnabled(false);

                    ReloadDataSource();

                    return;
                }

                repository.SetCurrentContainer(UserProvider.GetUser(), selectedContainer);

                await StartNativeSync();
            });
        }
    }
}

/*
 * Keeps one in-memory FolderCache per folder key, each backed by its own file under the user
 * directory, and runs subfolder syncs, contact syncs and photo downloads against the server.
 * GetFolderCache hands out the instance at once and loads the file on the thread pool. Syncs await
 * that load through GetLoadedFolderCacheAsync, so stored data and server data land in the same
 * object. _lock guards the dictionaries and the run bookkeeping, and _saveLock keeps serialisation
 * apart from contact and appointment edits. Each sync run's token source is linked to the session
 * source, so a newer run for the key, Sleep, SignOut or ClearCache cancels it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using AsyncAwaitBestPractices.MVVM;
using QuabeRia.Apps.Common.DI;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Cache;
using QuabeRia.Apps.Common.Models.Data;
using QuabeRia.Apps.Common.Models.Enums;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.Services.User;
using QuabeRia.Apps.Common.Utils;

namespace QuabeRia.Apps.Common.Cache
{
    /// <summary>
    /// App-wide cache of the signed-in user's folders: one FolderCache per Base64EntryId, loaded
    /// from a file under the user directory on first use and synced with the server. Events are
    /// raised on worker threads.
    /// </summary>
    public class CacheApp
    {
        /// <summary>
        /// Subdirectory of the user directory that holds the per-folder cache files;
        /// ClearCache(false) deletes only this directory.
        /// </summary>
        const string CacheDirectoryName = "FolderCache";

        /// <summary>
        /// The single shared instance; the constructor is private, so every caller shares these
        /// dictionaries and events.
        /// </summary>
        public static CacheApp Cache { get; } = new CacheApp();

        /// <summary>
        /// Guards _folderCaches, _loadTasks, _loadingKeys, both run maps and the replacement of
        /// _sessionCts.
        /// </summary>
        readonly object _lock = new object();
        /// <summary>
        /// Held while a cache is serialised and while its contacts or appointments change, so a
        /// file never captures a half-applied page.
        /// </summary>
        readonly object _saveLock = new object();
        /// <summary>
        /// Keyed by Base64EntryId; a null folder and a folder without an id share the empty key,
        /// which is the root cache.
        /// </summary>
        readonly Dictionary<string, FolderCache> _folderCaches = new Dictionary<string, FolderCache>();
        /// <summary>
        /// The file-load task per key stays here after it completes, so later awaits return at
        /// once.
        /// </summary>
        readonly Dictionary<string, Task> _loadTasks = new Dictionary<string, Task>();
        /// <summary>
        /// Keys whose file load has not finished; a load removes its key only if its instance is
        /// still registered.
        /// </summary>
        readonly HashSet<string> _loadingKeys = new HashSet<string>();
        /// <summary>
        /// The current subfolder sync per key; StartRun replaces and cancels the entry, and EndRun
        /// removes only its own.
        /// </summary>
        readonly Dictionary<string, CancellationTokenSource> _subFoldersSyncs = new Dictionary<string, CancellationTokenSource>();
        readonly Dictionary<string, CancellationTokenSource> _contactsSyncs = new Dictionary<string, CancellationTokenSource>();
        /// <summary>
        /// Every sync and photo load is linked to it; Sleep, SignOut and ClearCache cancel it.
        /// </summary>
        CancellationTokenSource _sessionCts = new CancellationTokenSource();

        /// <summary>
        /// Raised at the end of ClearCache even when deleting the directory failed.
        /// </summary>
        public event EventHandler ClearCachedEvent;
        /// <summary>
        /// Raised on the load's thread-pool thread with LoadCacheEventArgs, and only if the cache
        /// was not dropped meanwhile.
        /// </summary>
        public event EventHandler FolderCacheLoadedEvent;
        public event Action<SyncUpdatedData> SyncSubFoldersUpdatedEvent;
        public event Action<SyncUpdatedData> SyncContactsUpdatedEvent;
        /// <summary>
        /// Both photo events carry DataEventArgs whose ItemId is the contact id.
        /// </summary>
        public event EventHandler LoadPhotoContactCommandFinishedEvent;
        public event EventHandler LoadPhotoUserProfileCommandFinishedEvent;
        /// <summary>
        /// Raised when a subfolder sync changes HasSubfolders of App.FolderCurrent.
        /// </summary>
        public event EventHandler UpdatedCurrentFolder;

        public IAsyncCommand<SyncUpdatedData> SyncFolderSubFoldersCommand { get; }
        public IAsyncCommand<SyncUpdatedData> SyncFolderContactsCommand { get; }
        /// <summary>
        /// Takes a PhotoContactData; the photo is written to its FileName.
        /// </summary>
        public ICommand LoadPhotoCommand { get; }

        CacheApp()
        {
            SyncFolderSubFoldersCommand = new AsyncCommand<SyncUpdatedData>(SyncFolderSubFoldersAsync);
            SyncFolderContactsCommand = new AsyncCommand<SyncUpdatedData>(SyncFolderContactsAsync);
            LoadPhotoCommand = new AsyncCommand<PhotoContactData>(LoadPhotoAsync);
        }

        /// <summary>
        /// Resolved on every access rather than stored.
        /// </summary>
        IFileStorageService FileStorage => DIContainer.Shared.Resolve<IFileStorageService>();

        static string KeyOf(Folder folder) => folder?.Base64EntryId ?? "";

        /// <summary>
        /// The user directory, ending with a separator.
        /// </summary>
        public string GetUserDirectoryPath()
        {
            // Adds a trailing separator when missing, e.g. "/data/u1" becomes "/data/u1/".
            var path = UtilsCommon.GetUserDirectoryPath(DIContainer.Shared.Resolve<ICachedUserProvider>(), DIContainer.Shared.Resolve<ITokenProvider>());
            return path.EndsWith(Path.DirectorySeparatorChar.ToString()) ? path : path + Path.DirectorySeparatorChar;
        }

        /// <summary>
        /// E.g. "/data/u1/" gives "/data/u1/FolderCache".
        /// </summary>
        string GetCacheDirectoryPath() => Path.Combine(GetUserDirectoryPath(), CacheDirectoryName);

        #region Folder caches

        /// <summary>
        /// Never null; a null folder stands for the root. The first call for a folder starts
        /// loading its file, and IsLoadingFolderCache stays true until FolderCacheLoadedEvent.
        /// </summary>
        public FolderCache GetFolderCache(Folder folder)
        {
            var key = KeyOf(folder);
            lock (_lock)
            {
                // The same instance is returned until DropCaches clears the map.
                if (_folderCaches.TryGetValue(key, out var folderCache))
                {
                    return folderCache;
                }

                // The root gets a placeholder folder whose HasSubfolders is true; subfolder syncs
                // never change it for the root.
                folderCache = new FolderCache(folder ?? new Folder() { HasSubfolders = true });
                using (var sha = SHA1.Create())
                {
                    // The file name is the hex SHA-1 of the UTF-8 key, which gives a fixed-length
                    // name of hex digits for any id, including Base64 ids that contain '/'.
                    var fileName = UtilsCommon.ArrayToHexString(sha.ComputeHash(Encoding.UTF8.GetBytes(key)));
                    folderCache.PathCacheFile = Path.Combine(GetCacheDirectoryPath(), fileName);
                }
                // Registered before the load starts, so a concurrent call for the same key gets
                // this instance and does not start a second load.
                _folderCaches[key] = folderCache;
                _loadingKeys.Add(key);
                // The caller receives the still-empty cache immediately; the file's contents
                // arrive later through LoadFromFile.
                _loadTasks[key] = Task.Run(() => LoadFromFile(key, folderCache));
                return folderCache;
            }
        }

        public bool IsLoadingFolderCache(Folder folder)
        {
            lock (_lock)
            {
                return _loadingKeys.Contains(KeyOf(folder));
            }
        }

        /// <summary>
        /// Lets a sync start from the stored watermark instead of an empty cache.
        /// </summary>
        async Task<FolderCache> GetLoadedFolderCacheAsync(Folder folder)
        {
            var folderCache = GetFolderCache(folder);
            Task loadTask;
            lock (_lock)
            {
                // If DropCaches ran between GetFolderCache and this lock, no task is found and the
                // method returns without waiting.
                _loadTasks.TryGetValue(KeyOf(folder), out loadTask);
            }
            if (loadTask != null)
            {
                await loadTask.ConfigureAwait(false);
            }
            return folderCache;
        }

        /// <summary>
        /// The stored data goes into the instance already handed out, unless an appointment sync
        /// has filled it meanwhile (its watermark is set then).
        /// </summary>
        void LoadFromFile(string key, FolderCache folderCache)
        {
            // Any failure in reading or deserialising is logged and the cache stays as it is; the
            // loading flag is still cleared below.
            try
            {
                var fileStorage = FileStorage;
                // The stored copy is used only when the file exists, deserialises to a FolderCache
                // and the live instance has no watermark yet.
                if (fileStorage.IsFileExists(folderCache.PathCacheFile)
                    && fileStorage.DeserializeToBytes(fileStorage.ReadFile(folderCache.PathCacheFile)) is FolderCache stored
                    && string.IsNullOrEmpty(folderCache.WaterMark))
                {
                    folderCache.WaterMark = stored.WaterMark;
                    folderCache.MoreAvaliable = stored.MoreAvaliable;
                    // A subfolder list that a sync already fetched is kept rather than replaced by
                    // the older stored one.
                    if (folderCache.ListSubFolder.Count == 0)
                    {
                        folderCache.ListSubFolder = stored.ListSubFolder;
                    }
                    // Stored items are merged one by one into the live instance instead of
                    // swapping objects, because callers already hold this instance.
                    foreach (var contact in stored.GetContacts())
                    {
                        folderCache.AddContact(contact);
                    }
                    foreach (var appt in stored.GetAppts())
                    {
                        folderCache.UpdateOrAddAppt(appt);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, false);
            }

            lock (_lock)
            {
                // A load whose instance was dropped or replaced raises no event and leaves the
                // loading flag of a newer cache for that key untouched.
                if (!_folderCaches.TryGetValue(key, out var current) || current != folderCache)
                {
                    return;
                }
                _loadingKeys.Remove(key);
            }
            FolderCacheLoadedEvent?.Invoke(this, new FolderCache.LoadCacheEventArgs() { FolderCache = folderCache });
        }

        /// <summary>
        /// Writes the cache to its PathCacheFile. A cache dropped by ClearCache or SignOut is not
        /// written.
        /// </summary>
        public void SaveToFile(FolderCache folderCache)
        {
            if (folderCache == null || string.IsNullOrEmpty(folderCache.PathCacheFile))
            {
                return;
            }

            lock (_lock)
            {
                // Only a registered instance is written, so a sync that finishes after ClearCache
                // or SignOut does not recreate a file for a dropped cache.
                if (!_folderCaches.TryGetValue(KeyOf(folderCache), out var current) || current != folderCache)
                {
                    return;
                }
            }

            try
            {
                // One save at a time, and contact edits wait for it.
                lock (_saveLock)
                {
                    var fileStorage = FileStorage;
                    var bytes = fileStorage.SerializeToBytes(folderCache);
                    // A null serialisation writes nothing.
                    if (bytes != null)
                    {
                        // The directory is recreated when needed, since ClearCache may have
                        // deleted it.
                        fileStorage.CreateFolderWithNameIfNeeded(Path.GetDirectoryName(folderCache.PathCacheFile));
                        fileStorage.SaveFile(new MemoryStream(bytes), folderCache.PathCacheFile);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, false);
            }
        }

        /// <summary>
        /// The watermark and preview syncs of one calendar run side by side, so their changes
        /// wait for a save of the cache in progress.
        /// </summary>
        public void UpdateAppointmentDetails(FolderCache folderCache, AppointmentCacheItem appointment)
        {
            lock (_saveLock)
            {
                folderCache.UpdateOrAddAppt(appointment);
            }
        }

        public void DeleteAppointmentDetails(FolderCache folderCache, AppointmentCacheItem appointment)
        {
            lock (_saveLock)
            {
                folderCache.RemoveAppt(appointment);
            }
        }

        /// <summary>
        /// Sorts a cached folder's contacts in the current sort order, between saves of its cache.
        /// </summary>
        public void SortContacts(Folder folder)
        {
            // Does not wait for the file load, so this sorts whatever the cache holds at that
            // moment.
            var folderCache = GetFolderCache(folder);
            lock (_saveLock)
            {
                folderCache?.SortContacts();
            }
        }

        /// <summary>
        /// Returns false when the contact is not cached.
        /// </summary>
        public async Task<bool> RemoveContactFromCacheAsync(Folder folder, string contactId, CancellationToken cancellationToken)
        {
            // Waits for the file load so that a contact stored on disk can be found.
            var folderCache = await GetLoadedFolderCacheAsync(folder).ConfigureAwait(false);
            // Cancellation is checked only after the load; the removal, save and event are not
            // cancellable.
            cancellationToken.ThrowIfCancellationRequested();

            // Only the first contact with that UniqueId is removed.
            var contact = folderCache.GetContacts().FirstOrDefault(c => c.UniqueId == contactId);
            if (contact == null)
            {
                return false;
            }

            folderCache.RemoveContact(contact);
            SaveToFile(folderCache);
            SyncContactsUpdatedEvent?.Invoke(new SyncUpdatedData() { Folder = folder });
            return true;
        }

        #endregion

        #region Sync

        /// <summary>
        /// Starts a run for the key, cancelling the one still running.
        /// </summary>
        CancellationTokenSource StartRun(Dictionary<string, CancellationTokenSource> runs, string key)
        {
            lock (_lock)
            {
                if (runs.TryGetValue(key, out var previous))
                {
                    // The previous run stays in the map until replaced here; its EndRun then finds
                    // the new source and returns false, so it neither clears the sync flag nor
                    // raises the end event.
                    previous.Cancel();
                }
                // Created under _lock, so the link is to the current session source; after Sleep
                // without Resume the new run is cancelled from the start.
                var cts = CancellationTokenSource.CreateLinkedTokenSource(_sessionCts.Token);
                runs[key] = cts;
                return cts;
            }
        }

        /// <summary>
        /// True when the run was still the current one for the key.
        /// </summary>
        bool EndRun(Dictionary<string, CancellationTokenSource> runs, string key, CancellationTokenSource cts)
        {
            lock (_lock)
            {
                // Compared by reference, so only the run that registered this exact source removes
                // it.
                if (runs.TryGetValue(key, out var current) && current == cts)
                {
                    runs.Remove(key);
                    return true;
                }
                return false;
            }
        }

        /// <summary>
        /// The cancelled run still ends itself, clearing its sync flag.
        /// </summary>
        void CancelRun(Dictionary<string, CancellationTokenSource> runs, Folder folder)
        {
            lock (_lock)
            {
                if (runs.TryGetValue(KeyOf(folder), out var cts))
                {
                    // The entry is not removed, so the run's own EndRun still matches and clears
                    // the flag.
                    cts.Cancel();
                }
            }
        }

        public void CancelSyncFolderSubFoldersCommand(Folder folder) => CancelRun(_subFoldersSyncs, folder);

        public void CancelSyncFolderContactsCommand(Folder folder) => CancelRun(_contactsSyncs, folder);

        /// <summary>
        /// GET getsubfolders/{id} into ListSubFolder. SyncSubFoldersUpdatedEvent is raised at the
        /// start and at the end; the end event carries the folder with HasSubfolders refreshed.
        /// </summary>
        async Task SyncFolderSubFoldersAsync(SyncUpdatedData data)
        {
            if (data == null)
            {
                return;
            }

            // A null folder means the root, which is synced with a null Base64EntryId.
            var folder = data.Folder ?? new Folder() { HasSubfolders = true };
            var key = KeyOf(folder);
            // Registered before awaiting the file load, so a newer call can cancel this run even
            // while it waits.
            var cts = StartRun(_subFoldersSyncs, key);
            FolderCache folderCache = null;
            try
            {
                folderCache = await GetLoadedFolderCacheAsync(folder).ConfigureAwait(false);
                folderCache.IsSyncFolders = true;
                SyncSubFoldersUpdatedEvent?.Invoke(new SyncUpdatedData() { Folder = folder, IsSyncStarted = true, IsPullToRefresh = data.IsPullToRefresh });

                var subFolders = await ServiceFactory.CreatePublicFoldersService().PublicFolders(cts.Token, folder.Base64EntryId).ConfigureAwait(false);
                // A reply that arrives after cancellation is discarded.
                cts.Token.ThrowIfCancellationRequested();
                // A null reply leaves the cached list and the file untouched.
                if (subFolders != null)
                {
                    folderCache.ListSubFolder = subFolders.ToList();
                    // Only a real folder gets HasSubfolders recomputed; e.g. a folder marked true
                    // whose reply is empty becomes false and counts as changed.
                    if (!string.IsNullOrEmpty(folder.Base64EntryId))
                    {
                        var hasSubfolders = folderCache.ListSubFolder.Count > 0;
                        var isChanged = folder.HasSubfolders != hasSubfolders;
                        folder.HasSubfolders = folderCache.HasSubfolders = hasSubfolders;
                        // Matched by key, since App.FolderCurrent may be a different Folder object
                        // with the same id.
                        if (isChanged && KeyOf(App.CurrentApp?.FolderCurrent) == key)
                        {
                            App.CurrentApp.FolderCurrent.HasSubfolders = hasSubfolders;
                            UpdatedCurrentFolder?.Invoke(this, EventArgs.Empty);
                        }
                    }
                    SaveToFile(folderCache);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.Error(ex, false);
            }
            finally
            {
                // Only the run that is still current, and that got its cache, clears the flag and
                // raises the end event.
                if (EndRun(_subFoldersSyncs, key, cts) && folderCache != null)
                {
                    folderCache.IsSyncFolders = false;
                    SyncSubFoldersUpdatedEvent?.Invoke(new SyncUpdatedData() { Folder = folder, IsPullToRefresh = data.IsPullToRefresh });
                }
            }
        }

        /// <summary>
        /// Pages POST publicfolders/contacts/sync from the stored watermark until the server has no
        /// more. Only contact folders are synced. SyncContactsUpdatedEvent is raised at the start,
        /// after each page and at the end.
        /// </summary>
        async Task SyncFolderContactsAsync(SyncUpdatedData data)
        {
            // Non-contact folders, the root and folders without an id return without starting a
            // run or raising an event.
            if (data?.Folder == null || data.Folder.Type != ExchangeFolderType.Contact || string.IsNullOrEmpty(data.Folder.Base64EntryId))
            {
                return;
            }

            var folder = data.Folder;
            var key = KeyOf(folder);
            var cts = StartRun(_contactsSyncs, key);
            FolderCache folderCache = null;
            try
            {
                folderCache = await GetLoadedFolderCacheAsync(folder).ConfigureAwait(false);
                folderCache.IsSyncContacts = true;
                var updatedData = new SyncUpdatedData() { Folder = folder, IsSyncStarted = true, IsPullToRefresh = data.IsPullToRefresh };
                SyncContactsUpdatedEvent?.Invoke(updatedData);

                var contactsService = ServiceFactory.CreateContactService();
                // The first request uses the cache's first page size; every later page asks for
                // MAX_PAGE_SIZE_REQUEST.
                var pageSize = folderCache.GetFirstPageSizeForContacts();
                DiffFolderContactResult diff;
                do
                {
                    // Each request carries the watermark saved after the previous page, so the
                    // server returns only later changes.
                    diff = await contactsService.PostContactsSync(folder.Base64EntryId, folderCache.WaterMark, pageSize, cts.Token).ConfigureAwait(false);
                    cts.Token.ThrowIfCancellationRequested();
                    // A null reply ends the loop without moving the watermark.
                    if (diff == null)
                    {
                        break;
                    }

                    // A subfolder sync of the same folder may be saving this cache meanwhile.
                    lock (_saveLock)
                    {
                        // A null ContactItems list counts as empty, yet the watermark still
                        // advances.
                        foreach (var item in diff.ContactItems ?? new List<DiffFolderContactItem>())
                        {
                            ApplyContactItem(folderCache, item);
                        }
                        folderCache.SortContacts();
                    }
                    // The watermark advances only after the page is applied, and the cache is
                    // saved per page, so an interrupted sync resumes from the last saved page.
                    folderCache.WaterMark = diff.NextWatermark;
                    folderCache.MoreAvaliable = diff.MoreAvaliable;
                    SaveToFile(folderCache);
                    SyncContactsUpdatedEvent?.Invoke(updatedData);
                    pageSize = FolderCache.MAX_PAGE_SIZE_REQUEST;
                }
                while (diff.MoreAvaliable);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.Error(ex, false);
            }
            finally
            {
                // Skipped when a newer run for the key has replaced this one or when the cache was
                // dropped.
                if (EndRun(_contactsSyncs, key, cts) && folderCache != null)
                {
                    folderCache.IsSyncContacts = false;
                    SyncContactsUpdatedEvent?.Invoke(new SyncUpdatedData() { Folder = folder, IsPullToRefresh = data.IsPullToRefresh });
                }
            }
        }

        /// <summary>
        /// Delete removes the cached contact, if any; every other action adds or updates, but only
        /// when the item carries ContactDetails. The id comes from the details when present,
        /// otherwise from the item.
        /// </summary>
        static void ApplyContactItem(FolderCache folderCache, DiffFolderContactItem item)
        {
            var details = item.ContactDetails;
            var uniqueId = details?.UniqueId ?? item.UniqueId;
            var existing = folderCache.GetContacts().FirstOrDefault(c => c.UniqueId == uniqueId);

            if (item.Action == SyncActionType.Delete)
            {
                if (existing != null)
                {
                    folderCache.RemoveContact(existing);
                }
            }
            else if (details != null)
            {
                if (existing != null)
                {
                    // UpdateContact leaves the search maps alone, so they are re-indexed here.
                    folderCache.RemoveSearchData(existing);
                    folderCache.UpdateContact(details);
                    folderCache.AddSearchData(details);
                }
                else
                {
                    folderCache.AddContact(details);
                }
            }
        }

        #endregion

        #region Photos

        /// <summary>
        /// The profile photo comes from GET me/photo, a contact photo from GET
        /// publicfolders/{f}/contact/{id}/photo. The finished event carries the file path in
        /// Response, or null when no photo is stored.
        /// </summary>
        async Task LoadPhotoAsync(PhotoContactData data)
        {
            if (data == null || string.IsNullOrEmpty(data.FileName))
            {
                return;
            }

            try
            {
                // Read once per load, so Sleep, SignOut or ClearCache cancels it; two loads of the
                // same file do not cancel each other.
                var token = _sessionCts.Token;
                var stream = data.IsProfilePhoto
                    ? await ServiceFactory.CreateMeService().PhotoStream(token).ConfigureAwait(false)
                    : await ServiceFactory.CreateContactService().GetContactPhotoStream(data.Folder?.Base64EntryId, data.ContactId, token).ConfigureAwait(false);
                // A download that completes after cancellation is not written.
                token.ThrowIfCancellationRequested();

                var fileStorage = FileStorage;
                // With no stream nothing is written, but an existing file from an earlier load is
                // still reported below.
                if (stream != null)
                {
                    using (stream)
                    {
                        fileStorage.CreateFolderWithNameIfNeeded(Path.GetDirectoryName(data.FileName));
                        fileStorage.SaveFile(stream, data.FileName);
                    }
                }

                // Response is the path whenever the file exists, otherwise null.
                var args = new DataEventArgs() { ItemId = data.ContactId, Response = fileStorage.IsFileExists(data.FileName) ? data.FileName : null };
                // Only a contact photo is stored on the cached contact; GetFolderCache here
                // creates a cache and starts its file load if the folder was not cached yet.
                var cached = args.Response != null && !data.IsProfilePhoto ? GetFolderCache(data.Folder)?.GetContacts().FirstOrDefault(c => c.UniqueId == data.ContactId) : null;
                if (cached != null)
                {
                    cached.ContactPhoto = args.Response;
                }
                var finished = data.IsProfilePhoto ? LoadPhotoUserProfileCommandFinishedEvent : LoadPhotoContactCommandFinishedEvent;
                finished?.Invoke(this, args);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.Error(ex, false);
            }
        }

        #endregion

        #region Maintenance

        /// <summary>
        /// Size of the user directory, e.g. "1.5 MB".
        /// </summary>
        public string GetCacheSize()
        {
            double size = 0;
            try
            {
                var fileStorage = FileStorage;
                var userDirectory = GetUserDirectoryPath();
                if (fileStorage.IsDirectoryExists(userDirectory))
                {
                    // Stays 0 when the directory is missing or sizing fails, which gives "0 B".
                    size = fileStorage.GetFolderSize(userDirectory);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, false);
            }

            string[] units = { "B", "KB", "MB", "GB" };
            var unit = 0;
            // E.g. 1572864 bytes: 1536 KB, then 1.5 MB. Sizes past 1024 GB stay in GB.
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }
            // Bytes are shown without decimals, larger units with at most one.
            return unit == 0 ? $"{size:0} {units[unit]}" : $"{size:0.#} {units[unit]}";
        }

        /// <summary>
        /// Drops every folder cache and deletes the cache files; with isClearAll the whole user
        /// directory (photos, mail files, stores) goes too. Raises ClearCachedEvent.
        /// </summary>
        public void ClearCache(bool isClearAll)
        {
            // Dropped first, so running syncs are cancelled and their SaveToFile calls find the
            // cache unregistered and write nothing.
            DropCaches();
            try
            {
                var fileStorage = FileStorage;
                // isClearAll deletes the whole user directory, otherwise only the FolderCache
                // subdirectory.
                var directory = isClearAll ? GetUserDirectoryPath() : GetCacheDirectoryPath();
                if (fileStorage.IsDirectoryExists(directory))
                {
                    fileStorage.DeleteFolder(directory);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, false);
            }
            ClearCachedEvent?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Drops the in-memory caches; the files stay for the next sign-in of the same user.
        /// </summary>
        public void SignOut()
        {
            DropCaches();
        }

        /// <summary>
        /// Cancels every running sync and photo load.
        /// </summary>
        public void Sleep()
        {
            lock (_lock)
            {
                // The source is not replaced here, so every run started before Resume is cancelled
                // at once.
                _sessionCts.Cancel();
            }
        }

        /// <summary>
        /// Lets syncs and photo loads run again after Sleep.
        /// </summary>
        public void Resume()
        {
            lock (_lock)
            {
                // Replaced only when cancelled, so Resume without a prior Sleep leaves running
                // syncs alone.
                if (_sessionCts.IsCancellationRequested)
                {
                    _sessionCts = new CancellationTokenSource();
                }
            }
        }

        void DropCaches()
        {
            lock (_lock)
            {
                // Cancelled and replaced at once, so unlike after Sleep new syncs can start right
                // away.
                _sessionCts.Cancel();
                _sessionCts = new CancellationTokenSource();
                // With the run maps cleared, each cancelled run's EndRun returns false, so it
                // raises no end event and leaves the flags of dropped caches unchanged.
                _subFoldersSyncs.Clear();
                _contactsSyncs.Clear();
                _folderCaches.Clear();
                _loadTasks.Clear();
                _loadingKeys.Clear();
            }
        }

        #endregion
    }
}

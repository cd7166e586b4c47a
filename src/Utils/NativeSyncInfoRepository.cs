/*
 * Keeps the native sync state in one Realm store: a sync record for each folder, the chosen
 * container, item maps flagged pending or synced, cached diff pages with their items, and initial
 * folder snapshots kept in order by position. All access goes through Read and Write, which open
 * and dispose their own Realm. Public methods therefore return plain objects copied out of the
 * store, and each Write is one transaction. Most lookups load a whole table with ToList and filter
 * in memory. Contact and folder rows are separate objects and are removed together with the rows
 * that point to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Cache;
using QuabeRia.Apps.Common.Models.Enums;
using QuabeRia.Apps.Common.Models.NativeSync.DB;
using QuabeRia.Apps.Common.Services.NativeSync;
using QuabeRia.Apps.Common.Services.NativeSync.Diff;

namespace QuabeRia.Apps.Common.Utils
{
    /// <summary>
    /// Native sync state of the current user: the synced folders, the chosen container, the item
    /// maps (pending ones are not yet saved on the server), cached diff pages and downloaded
    /// initial folder snapshots. It survives clearing the app cache.
    /// </summary>
    public class NativeSyncInfoRepository : RealmRepository, IDiffContactFolderStorage, IItemMapsStorage, IFolderCache, IFolderSyncInfoStorage
    {
        /// <summary>
        /// Lazy creates one shared instance on first use; with the constructor private, Shared is
        /// the only way to get it.
        /// </summary>
        private static readonly Lazy<NativeSyncInfoRepository> _shared = new Lazy<NativeSyncInfoRepository>(() => new NativeSyncInfoRepository());
        public static NativeSyncInfoRepository Shared => _shared.Value;

        private NativeSyncInfoRepository()
        {
        }

        #region Folders

        public IReadOnlyList<FolderSyncInfo> GetFoldersSyncList() => Read(realm => realm.All<SyncInfoDatabaseObject>().ToList().Select(ToDomain).ToList());

        /// <summary>
        /// This filters in memory over the full list of records.
        /// </summary>
        public IReadOnlyList<FolderSyncInfo> GetFoldersSyncListByInitialStepState(InitialStepState initialStepState) =>
            GetFoldersSyncList().Where(it => it.InitialStepState == initialStepState).ToList();

        public void UpdateFolderSyncInfo(IEnumerable<FolderSyncInfo> folderSyncInfos)
        {
            Write(realm =>
            {
                foreach (var info in folderSyncInfos)
                {
                    // Records are matched by folder id: a known folder is updated in place, and a
                    // new one gets a record with an empty folder row.
                    var stored = FindSyncInfo(realm, info.Folder.Base64EntryId);
                    if (stored == null)
                    {
                        stored = realm.Add(new SyncInfoDatabaseObject { Folder = new FolderDatabaseObject(), FolderId = info.Folder.Base64EntryId });
                    }
                    // This covers records that have no folder row, so CopyFolder always has a
                    // target.
                    if (stored.Folder == null)
                    {
                        stored.Folder = new FolderDatabaseObject();
                    }
                    CopyFolder(info.Folder, stored.Folder);
                    stored.InitialCacheGuid = info.FolderInitialCacheGuid;
                    stored.InitialState = (long)info.InitialStepState;
                    stored.LastWatermark = info.LastWatermark;
                    stored.ContactsSynced = info.ContactsSynced;
                    stored.Status = (long)info.Status;
                    stored.LastSynced = ToOffset(info.LastSynced);
                }
            });
        }

        public void RemoveFolderSyncInfo(string folderId)
        {
            Write(realm =>
            {
                var stored = FindSyncInfo(realm, folderId);
                if (stored == null) return;
                // The folder row is a separate object, so it is removed as well and does not stay
                // behind.
                if (stored.Folder != null) realm.Remove(stored.Folder);
                realm.Remove(stored);
            });
        }

        /// <summary>
        /// Count runs as a Realm query without loading the records.
        /// </summary>
        public int FoldersCount() => Read(realm => realm.All<SyncInfoDatabaseObject>().Count());

        /// <summary>
        /// New folders start Pending; known folders only take the new name, type and count.
        /// </summary>
        public void UpdateFolderList(IReadOnlyList<Folder> folders)
        {
            // Known records are keyed by folder id so that their progress, watermark and status
            // carry over.
            var known = GetFoldersSyncList().ToDictionary(it => it.Folder.Base64EntryId);
            // New folders start with zero contacts, Pending and no cache guid. Folders missing
            // from the list keep their records, because this only adds and updates.
            UpdateFolderSyncInfo(folders.Select(folder => known.TryGetValue(folder.Base64EntryId, out var info)
                ? new FolderSyncInfo(folder, info.ContactsSynced, info.LastSynced, info.InitialStepState, info.FolderInitialCacheGuid, info.LastWatermark, info.Status)
                : new FolderSyncInfo(folder, 0, InitialStepState.Pending, null)).ToList());
        }

        public IReadOnlyList<Folder> FetchFolderListFromCache() => GetFoldersSyncList().Select(it => it.Folder).ToList();

        /// <summary>
        /// Drops the folder's record and its cached diff pages; its item maps stay, so queued
        /// Remove maps still reach the server.
        /// </summary>
        public void Remove(Folder folder)
        {
            // The record is removed in its own transaction, and a second one then clears this
            // folder's diff page headers and items for every watermark.
            RemoveFolderSyncInfo(folder.Base64EntryId);
            Write(realm =>
            {
                RemoveAll(realm, realm.All<ContactFolderDiffChunkDatabaseObject>().Where(it => it.FolderId == folder.Base64EntryId));
                RemoveItems(realm, realm.All<DiffFolderContactItemDatabaseObject>().Where(it => it.FolderId == folder.Base64EntryId));
            });
        }

        /// <summary>
        /// Records the progress of an incremental sync page; the initial download is over by then.
        /// </summary>
        public void Update(Folder folder, int contactsSynced, string watermark)
        {
            var info = GetFoldersSyncList().FirstOrDefault(it => it.Folder.Base64EntryId == folder.Base64EntryId);
            UpdateFolderSyncInfo(new[] { new FolderSyncInfo(folder, contactsSynced, DateTime.Now, InitialStepState.Complited, null, watermark, info?.Status ?? FolderSyncInfo.FolderSyncInfoStatus.Synced) });
        }

        #endregion

        #region Container

        public Container GetCurrentContainer() => Read(realm =>
        {
            // At most one container row exists, because SetCurrentContainer empties the table
            // before adding one.
            var stored = realm.All<ContainerDatabaseObject>().ToList().FirstOrDefault();
            return stored == null ? null : new Container { Identifier = stored.Identifier, Name = stored.Name, Type = (Container.AccountType)stored.Type };
        });

        /// <summary>
        /// The store belongs to the signed-in user already; a null container clears the choice.
        /// </summary>
        public void SetCurrentContainer(Models.User user, Container container)
        {
            Write(realm =>
            {
                // The table is emptied first, so the store never holds more than one container.
                realm.RemoveAll<ContainerDatabaseObject>();
                if (container != null)
                {
                    realm.Add(new ContainerDatabaseObject { Identifier = container.Identifier, Name = container.Name, Type = (long)container.Type });
                }
            });
        }

        #endregion

        #region Item maps

        /// <summary>
        /// A single map goes through the batch method and takes the same transaction path.
        /// </summary>
        public void AddPandingItemMap(NativeItemMap item) => AddPandingItemMaps(new[] { item });

        public int AddPandingItemMaps(IEnumerable<NativeItemMap> items)
        {
            var maps = items.ToList();
            // Every map is stored flagged unsynced in one transaction; the return value is the
            // number of maps passed in.
            Write(realm => maps.ForEach(item => realm.Add(ToDatabase(item, true))));
            return maps.Count;
        }

        /// <summary>
        /// Pending means flagged unsynced; ItemMapManager posts these maps to the server.
        /// </summary>
        public IReadOnlyList<NativeItemMap> GetPandingItemMaps() => ReadMaps(it => it.IsUnsynced);

        public void MarkPendingItemsAsSynced(IEnumerable<NativeItemMap> items)
        {
            var maps = items.ToList();
            Write(realm =>
            {
                // Pending rows are loaded once, and each matched row is taken out of the list, so
                // two equal maps in the argument mark two separate rows rather than one row twice.
                var pending = realm.All<NativeMapDatabaseObject>().Where(it => it.IsUnsynced).ToList();
                foreach (var item in maps)
                {
                    // A row matches on device id, exchange id, folder id and action;
                    // DeviceFolderId and Type are not compared.
                    var stored = pending.FirstOrDefault(it => it.DeviceItemId == item.DeviceItemId && it.ExchangeItemId == item.ExchangeItemId
                        && it.FolderEntryId == item.FolderEntryId && it.Action == (long)item.Action);
                    if (stored == null) continue;
                    stored.IsUnsynced = false;
                    pending.Remove(stored);
                }
            });
        }

        public IReadOnlyList<NativeItemMap> GetSyncedItemMaps() => ReadMaps(it => !it.IsUnsynced);

        public void SaveSyncedItemMaps(IEnumerable<NativeItemMap> items)
        {
            var maps = items.ToList();
            // Maps are stored flagged synced; ItemMapManager uses this to fill an empty store with
            // the server's maps.
            Write(realm => maps.ForEach(item => realm.Add(ToDatabase(item, false))));
        }

        public IReadOnlyList<NativeItemMap> GetAllItemMaps() => ReadMaps(it => true);

        /// <summary>
        /// Only synced maps that pass the not-removed filter and belong to this folder are counted.
        /// </summary>
        public int GetSyncedItemMapsCountForFolder(string folderEntryId) =>
            ItemMapsUtils.FilterOnlyNotRemovedContacts(GetSyncedItemMaps()).Count(it => it.FolderEntryId == folderEntryId);

        #endregion

        #region Initial folder cache

        public void RemoveFolderInitialCache(string folderCacheGuid)
        {
            // Every snapshot row with this guid is deleted together with its contact row.
            Write(realm => RemoveItems(realm, realm.All<CachedContactDatabaseModel>().Where(it => it.FolderCacheGuid == folderCacheGuid)));
        }

        public int GetFolderInitialCacheSize(string folderCacheGuid) =>
            Read(realm => realm.All<CachedContactDatabaseModel>().Count(it => it.FolderCacheGuid == folderCacheGuid));

        /// <summary>
        /// Rows are sorted by Position in memory, so the snapshot comes back in the order it was
        /// appended.
        /// </summary>
        public IReadOnlyList<ContactDetails> GetFolderInitialCache(string folderCacheGuid) => Read(realm =>
            realm.All<CachedContactDatabaseModel>().Where(it => it.FolderCacheGuid == folderCacheGuid).ToList()
                .OrderBy(it => it.Position).Select(it => it.Contact.ToDomain()).ToList());

        public void AppendFolderInitialCache(string folderCacheGuid, IEnumerable<ContactDetails> contactDetails)
        {
            var contacts = contactDetails.ToList();
            Write(realm =>
            {
                // Numbering continues from the current count, so repeated appends keep their
                // order. Example: with 3 rows stored, appending 2 gives positions 3 and 4.
                var position = realm.All<CachedContactDatabaseModel>().Count(it => it.FolderCacheGuid == folderCacheGuid);
                foreach (var contact in contacts)
                {
                    realm.Add(new CachedContactDatabaseModel { FolderCacheGuid = folderCacheGuid, Position = position++, Contact = ContactDatabaseModel.FromDomain(contact) });
                }
            });
        }

        #endregion

        #region Diff pages

        public ContactFolderDiffChunk ReadFolderDiff(string folderId, string watermark) => Read(realm =>
        {
            // A page with no header row returns null, even if item rows exist for it.
            var chunk = FindChunk(realm, folderId, watermark);
            if (chunk == null) return null;
            // Items come back in the order they were written, with Action cast back from its
            // stored int.
            IList<DiffFolderContactItem> items = FindChunkItems(realm, folderId, watermark).OrderBy(it => it.Position)
                .Select(it => new DiffFolderContactItem { UniqueId = it.UniqueId, Action = (SyncActionType)it.Action, ContactDetails = it.Contact?.ToDomain() })
                .ToList();
            return new ContactFolderDiffChunk(items, chunk.MoreAvaliable, chunk.NextWatermark, chunk.LastProcessedIndex, chunk.LastProcessedId);
        });

        public Task AddContactFolderDiff(string folderId, string watermark, ContactFolderDiffChunk contactFolderDiffChunk)
        {
            Write(realm =>
            {
                // A page already cached for this folder and watermark is replaced, header and
                // items alike, within the same transaction.
                RemoveChunk(realm, folderId, watermark);
                realm.Add(new ContactFolderDiffChunkDatabaseObject
                {
                    FolderId = folderId,
                    Watermark = watermark,
                    MoreAvaliable = contactFolderDiffChunk.MoreAvaliable,
                    NextWatermark = contactFolderDiffChunk.NextWatermark,
                    LastProcessedIndex = contactFolderDiffChunk.LastProcessedIndex,
                    LastProcessedId = contactFolderDiffChunk.LastProcessedId
                });
                // Positions start at zero for each page and let ReadFolderDiff restore the item
                // order.
                var position = 0;
                foreach (var item in contactFolderDiffChunk.ContactItems)
                {
                    realm.Add(new DiffFolderContactItemDatabaseObject
                    {
                        FolderId = folderId,
                        Watermark = watermark,
                        Position = position++,
                        UniqueId = item.UniqueId,
                        Action = (int)item.Action,
                        Contact = item.ContactDetails == null ? null : ContactDatabaseModel.FromDomain(item.ContactDetails)
                    });
                }
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Removing a page that is not cached does nothing.
        /// </summary>
        public Task RemoveCachedDiff(string folderId, string watermark)
        {
            Write(realm => RemoveChunk(realm, folderId, watermark));
            return Task.CompletedTask;
        }

        public Task UpdateLastHandledData(string folderId, string watermark, int index, string uniqueId)
        {
            Write(realm =>
            {
                var chunk = FindChunk(realm, folderId, watermark);
                // Progress for a page that is not cached is dropped without error.
                if (chunk == null) return;
                chunk.LastProcessedIndex = index;
                chunk.LastProcessedId = uniqueId;
            });
            return Task.CompletedTask;
        }

        #endregion

        /// <summary>
        /// The delegate must copy out what it needs, because Realm objects cannot be read once the
        /// instance is disposed.
        /// </summary>
        private T Read<T>(Func<Realms.Realm, T> read)
        {
            using (var realm = RealmInstance())
            {
                return read(realm);
            }
        }

        private void Write(Action<Realms.Realm> action)
        {
            using (var realm = RealmInstance())
            {
                // Each call is one transaction, so all changes made by an action commit together
                // or not at all.
                realm.Write(() => action(realm));
            }
        }

        /// <summary>
        /// The filter runs in memory over every map row, and rows become plain NativeItemMap
        /// objects with enums cast from stored longs.
        /// </summary>
        private IReadOnlyList<NativeItemMap> ReadMaps(Func<NativeMapDatabaseObject, bool> filter) => Read(realm =>
            realm.All<NativeMapDatabaseObject>().ToList().Where(filter).Select(it => new NativeItemMap
            {
                DeviceItemId = it.DeviceItemId,
                ExchangeItemId = it.ExchangeItemId,
                FolderEntryId = it.FolderEntryId,
                DeviceFolderId = it.DeviceFolderId,
                Type = (NativeItemMapType)it.Type,
                Action = (NativeItemMapAction)it.Action
            }).ToList());

        private static NativeMapDatabaseObject ToDatabase(NativeItemMap item, bool isUnsynced) => new NativeMapDatabaseObject
        {
            DeviceItemId = item.DeviceItemId,
            ExchangeItemId = item.ExchangeItemId,
            FolderEntryId = item.FolderEntryId,
            DeviceFolderId = item.DeviceFolderId,
            Type = (long)item.Type,
            Action = (long)item.Action,
            IsUnsynced = isUnsynced
        };

        /// <summary>
        /// This searches in memory over all records, and the first match wins.
        /// </summary>
        private static SyncInfoDatabaseObject FindSyncInfo(Realms.Realm realm, string folderId) =>
            realm.All<SyncInfoDatabaseObject>().ToList().FirstOrDefault(it => it.FolderId == folderId);

        private static ContactFolderDiffChunkDatabaseObject FindChunk(Realms.Realm realm, string folderId, string watermark) =>
            realm.All<ContactFolderDiffChunkDatabaseObject>().ToList().FirstOrDefault(it => it.FolderId == folderId && it.Watermark == watermark);

        private static List<DiffFolderContactItemDatabaseObject> FindChunkItems(Realms.Realm realm, string folderId, string watermark) =>
            realm.All<DiffFolderContactItemDatabaseObject>().ToList().Where(it => it.FolderId == folderId && it.Watermark == watermark).ToList();

        private static void RemoveChunk(Realms.Realm realm, string folderId, string watermark)
        {
            // Removes the page header, then its items together with their contact rows.
            RemoveAll(realm, realm.All<ContactFolderDiffChunkDatabaseObject>().ToList().Where(it => it.FolderId == folderId && it.Watermark == watermark));
            RemoveItems(realm, FindChunkItems(realm, folderId, watermark));
        }

        /// <summary>
        /// Each item is removed with its contact row; RemoveAll skips null contacts.
        /// </summary>
        private static void RemoveItems(Realms.Realm realm, IEnumerable<DiffFolderContactItemDatabaseObject> items) =>
            RemoveAll(realm, items.ToList().SelectMany(it => new Realms.RealmObjectBase[] { it.Contact, it }));

        private static void RemoveItems(Realms.Realm realm, IEnumerable<CachedContactDatabaseModel> items) =>
            RemoveAll(realm, items.ToList().SelectMany(it => new Realms.RealmObjectBase[] { it.Contact, it }));

        private static void RemoveAll(Realms.Realm realm, IEnumerable<Realms.RealmObjectBase> objects)
        {
            // Nulls are skipped, and the list is copied first so that removals do not change the
            // sequence being read.
            foreach (var item in objects.Where(it => it != null).ToList())
            {
                realm.Remove(item);
            }
        }

        /// <summary>
        /// A record without a folder row still yields a Folder that has the record's folder id, a
        /// null name, type 0 and item count 0.
        /// </summary>
        private static FolderSyncInfo ToDomain(SyncInfoDatabaseObject stored) => new FolderSyncInfo(
            new Folder
            {
                Base64EntryId = stored.Folder?.Base64EntryId ?? stored.FolderId,
                ParentBase64EntryId = stored.Folder?.ParentBase64EntryId,
                Name = stored.Folder?.Name,
                Type = (ExchangeFolderType)(stored.Folder?.Type ?? 0),
                ItemsCount = stored.Folder?.ItemsCount ?? 0
            },
            stored.ContactsSynced, stored.LastSynced.LocalDateTime, (InitialStepState)stored.InitialState,
            stored.InitialCacheGuid, stored.LastWatermark, (FolderSyncInfo.FolderSyncInfoStatus)stored.Status);

        private static void CopyFolder(Folder folder, FolderDatabaseObject stored)
        {
            stored.Base64EntryId = folder.Base64EntryId;
            stored.ParentBase64EntryId = folder.ParentBase64EntryId;
            stored.Name = folder.Name;
            // The folder type is narrowed to a byte for storage.
            stored.Type = (byte)folder.Type;
            stored.ItemsCount = folder.ItemsCount;
        }

        /// <summary>
        /// MinValue is mapped directly, because new DateTimeOffset(DateTime.MinValue) treats it as
        /// local time and throws when the local offset is ahead of UTC.
        /// </summary>
        private static DateTimeOffset ToOffset(DateTime dateTime) =>
            dateTime == DateTime.MinValue ? DateTimeOffset.MinValue : new DateTimeOffset(dateTime);
    }
}

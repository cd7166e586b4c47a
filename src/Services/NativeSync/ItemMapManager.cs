using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Services.NativeSync
{
    /// <summary>
    /// Queues item maps locally as pending and sends them to the server with SyncData. When the
    /// local store holds no maps at all, the server's maps are loaded into it first.
    /// </summary>
    public class ItemMapManager
    {
        private static ItemMapManager _instance;
        private static readonly object _instanceLock = new object();

        private readonly INativeSyncService _nativeSyncService;
        private readonly IItemMapsStorage _storage;
        private readonly SemaphoreSlim _syncLock = new SemaphoreSlim(1, 1);

        private ItemMapManager(INativeSyncService nativeSyncService, IItemMapsStorage storage)
        {
            _nativeSyncService = nativeSyncService;
            _storage = storage;
        }

        public static ItemMapManager GetInstance(INativeSyncService nativeSyncService, IItemMapsStorage storage)
        {
            lock (_instanceLock)
            {
                return _instance ?? (_instance = new ItemMapManager(nativeSyncService, storage));
            }
        }

        /// <summary>
        /// One send at a time, so parallel folder syncs never post the same pending maps twice.
        /// </summary>
        public async Task SyncData(CancellationToken cancellationToken)
        {
            await _syncLock.WaitAsync(cancellationToken);
            try
            {
                var pending = _storage.GetPandingItemMaps();
                if (pending.Count == 0) return;
                await _nativeSyncService.SaveItemsMap(cancellationToken, pending);
                _storage.MarkPendingItemsAsSynced(pending);
            }
            finally
            {
                _syncLock.Release();
            }
        }

        /// <summary>
        /// Synced maps whose contact has not been removed since.
        /// </summary>
        public async Task<IEnumerable<NativeItemMap>> ReadSyncedItemMaps(CancellationToken cancellationToken)
        {
            await LoadFromServerIfEmpty(cancellationToken);
            return ItemMapsUtils.FilterOnlyNotRemovedContacts(_storage.GetSyncedItemMaps());
        }

        public IEnumerable<NativeItemMap> ReadPendingItemMaps() => _storage.GetPandingItemMaps();

        /// <summary>
        /// Every stored map in order, pending ones included and removals not filtered out.
        /// </summary>
        public async Task<IReadOnlyList<NativeItemMap>> ReadAllNativeItemMaps(CancellationToken cancellationToken)
        {
            await LoadFromServerIfEmpty(cancellationToken);
            return _storage.GetAllItemMaps();
        }

        public Task AddPending(NativeItemMap itemMap, CancellationToken cancellationToken)
        {
            _storage.AddPandingItemMap(itemMap);
            return Task.CompletedTask;
        }

        public Task AddPendingCollection(IEnumerable<NativeItemMap> itemMaps, CancellationToken cancellationToken)
        {
            _storage.AddPandingItemMaps(itemMaps);
            return Task.CompletedTask;
        }

        private async Task LoadFromServerIfEmpty(CancellationToken cancellationToken)
        {
            if (_storage.GetAllItemMaps().Any()) return;
            var serverMaps = await _nativeSyncService.GetItemsMap(cancellationToken);
            if (serverMaps != null && serverMaps.Any() && !_storage.GetAllItemMaps().Any())
            {
                _storage.SaveSyncedItemMaps(serverMaps);
            }
        }
    }
}

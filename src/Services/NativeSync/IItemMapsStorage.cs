using System.Collections.Generic;
using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Services.NativeSync
{
    /// <summary>
    /// This storage is necessary to coordinate items mapping between the server and native clients.
    /// This mapping is based on <see cref="NativeItemMap"/>.
    /// </summary>
    public interface IItemMapsStorage
    {
        /// <summary>
        /// Adds unsynchronized item mapping.
        /// </summary>
        void AddPandingItemMap(NativeItemMap item);
        
        /// <summary>
        /// Adds unsynchronized items mapping.
        /// </summary>
        int AddPandingItemMaps(IEnumerable<NativeItemMap> items);
       
        /// <summary>
        /// List of unsynchronized item maps.
        /// </summary>
        IReadOnlyList<NativeItemMap> GetPandingItemMaps();

        /// <summary>
        /// Call it to mark pending item maps (<see cref="GetPandingItemMaps"/>) as synced.
        /// </summary>
        void MarkPendingItemsAsSynced(IEnumerable<NativeItemMap> items);
        
        /// <summary>
        /// List of synchronized item maps.
        /// </summary>
        IReadOnlyList<NativeItemMap> GetSyncedItemMaps();

        /// <summary>
        /// Throws this items map into synchronized map list.
        /// For example this method can be called after synchronization with service.
        /// </summary>
        void SaveSyncedItemMaps(IEnumerable<NativeItemMap> items);

        /// <summary>
        /// Returns pending and synced maps together.
        /// </summary>
        IReadOnlyList<NativeItemMap> GetAllItemMaps();
    }
}

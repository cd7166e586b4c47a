/*
 * Caches initial contact details per folder cache guid. Details can be appended in batches,
 * counted, read back as a read-only list, and removed.
 */
using System.Collections.Generic;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.NativeSync.Dto;

namespace QuabeRia.Apps.Common.Services.NativeSync
{
    public interface IFolderCache
    {
        void RemoveFolderInitialCache(string folderCacheGuid);

        /// <summary>
        /// Returns a count, so callers can check the size without reading the whole list.
        /// </summary>
        int GetFolderInitialCacheSize(string folderCacheGuid);
        IReadOnlyList<ContactDetails> GetFolderInitialCache(string folderCacheGuid);

        void AppendFolderInitialCache(string folderCacheGuid, IEnumerable<ContactDetails> contactDetails);
    }
}

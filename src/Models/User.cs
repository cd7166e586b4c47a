using System;

namespace QuabeRia.Apps.Common.Models
{
    /// <summary>
    /// The signed-in user as GET me returns it; licence, lock-out and native sync flags are
    /// decided by the server.
    /// </summary>
    public class User
    {
        public string AzureId { get; set; }
        public long TenantId { get; set; }
        public string Smtp { get; set; }
        public string Company { get; set; }

        /// <summary>
        /// The sync source folder, by name and by entry id.
        /// </summary>
        public string Source { get; set; }
        public string SourceBase64EntryId { get; set; }

        public bool IsLockedOut { get; set; }
        public bool SyncRunning { get; set; }
        public string SyncStatus { get; set; }

        public bool Licensed { get; set; }
        public bool NativeSyncAllowed { get; set; }
        public bool NativeSyncInitialized { get; set; }
        public NativeSyncStatus NativeSyncStatus { get; set; }
        public DateTime LastSyncDate { get; set; }
    }
}

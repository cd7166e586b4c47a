namespace QuabeRia.Apps.Common.Models
{
    /// <summary>
    /// Native sync state sent to the server through ChangeNativeSyncStatus.
    /// </summary>
    public enum NativeSyncStatus
    {
        Unknown = 0,
        Enabled = 1,
        Disabled = 2,

        /// <summary>
        /// Cleaning a multi account container to remove contacts after stopping native sync.
        /// <see cref="QuabeRia.Apps.Common.Services.NativeSync.IContactRemover"/>
        /// </summary>
        RemovingContacts = 3,

        UpdateAvaliable = 4,
    }
}

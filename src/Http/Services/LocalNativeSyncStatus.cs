namespace QuabeRia.Apps.Common.Http.Services
{
    /// <summary>
    /// Whether any natively synced contact folder changed on the server since the last sync.
    /// </summary>
    public enum LocalNativeSyncStatus
    {
        IsClean,
        HasUpdates
    }
}

namespace QuabeRia.Apps.Common.Models
{
    /// <summary>
    /// State of a server sync started through me/sync.
    /// </summary>
    public class SyncProgress
    {
        public string Message { get; set; }
        public bool ManualSyncLimited { get; set; }
        public bool Completed { get; set; }
    }
}

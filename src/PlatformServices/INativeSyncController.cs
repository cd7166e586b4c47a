namespace QuabeRia.Apps.Common.PlatformServices
{
    /// <summary>
    /// Controls native sync. Sync takes an optional folder cache guid, which defaults to null.
    /// </summary>
    public interface INativeSyncController
    {
        void EnableAndStart();
        void Sync(string folderCacheGuid = null);
        void Disable();
        void CancelAllJobs();
    }
}

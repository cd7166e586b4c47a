namespace QuabeRia.Apps.Common.Cache
{
    /// <summary>
    /// Registered by NativeSyncOverridesModule; nothing resolves it yet.
    /// </summary>
    public interface ICacheProvider
    {
    }
}

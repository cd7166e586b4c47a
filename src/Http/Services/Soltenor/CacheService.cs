namespace QuabeRia.Apps.Common.Http.Services.Soltenor
{
    /// <summary>
    /// Server side of the cache provider; only composed into CacheComposite.
    /// </summary>
    public class CacheService
    {
    }
}

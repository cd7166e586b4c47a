using QuabeRia.Apps.Common.Http.Services.Soltenor;

namespace QuabeRia.Apps.Common.Cache
{
    /// <summary>
    /// The local cache and its server side as one ICacheProvider.
    /// </summary>
    public class CacheComposite : ICacheProvider
    {
        public CacheComposite(CacheApp cacheApp, CacheService cacheService)
        {
        }
    }
}

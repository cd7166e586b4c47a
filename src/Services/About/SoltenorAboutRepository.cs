/*
 * Gets the About model from the HTTP service on first use and returns that cached copy on later
 * calls, for as long as the repository instance lives.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Http.Services;

namespace QuabeRia.Apps.Common.Services.About
{
    public class SoltenorAboutRepository : IAboutRepository
    {
        readonly IAboutService HttpAboutService;

        Models.About CachedAbout = null;

        public SoltenorAboutRepository(IAboutService httpAboutService)
        {
            HttpAboutService = httpAboutService;
        }

        public async Task<Models.About> GetAbout(CancellationToken cancellationToken)
        {
            // A null reply is not cached, so the next call asks the service again.
            return CachedAbout ?? (CachedAbout = await HttpAboutService.About(cancellationToken));
        }
    }
}

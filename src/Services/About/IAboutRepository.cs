/*
 * Fetches the About model asynchronously, with cancellation.
 */
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Services.About
{
    public interface IAboutRepository
    {
        Task<Models.About> GetAbout(CancellationToken cancellationToken);
    }
}

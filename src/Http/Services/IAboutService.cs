/*
 * Async contract to fetch an About model and to send Feedback for a string, both cancellable.
 */
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Http.Services 
{
    public interface IAboutService 
    {
        Task<About> About(CancellationToken cancelToken);

        Task<string> SendFeedback(Feedback feedback, CancellationToken cancelToken);
    }
}

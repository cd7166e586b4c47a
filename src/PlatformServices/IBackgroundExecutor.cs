/*
 * Runs work through a platform background executor. PerformTask takes a TaskClosure, which
 * receives a CancellationToken and returns a Task. A separate void delegate type is declared for
 * background expiry.
 */
using System.Threading;
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.PlatformServices
{
    public delegate Task TaskClosure(CancellationToken cancellationToken);
    public delegate void OnBackgroundTaskExpiredBlock();

    public interface IBackgroundExecutor
    {
        Task PerformTask(TaskClosure taskClosure);
    }
}

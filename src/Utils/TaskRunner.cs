/*
 * Starts a cold task on the thread pool and waits for it there with an optional token; Task.Run
 * unwraps the returned task into its result.
 */
using System;
using System.Threading.Tasks;
using System.Threading;

namespace QuabeRia.Apps.Common.Utils
{
	public class TaskRunner<TResult>
	{
		public static Task<TResult> TaskRun(Task<TResult> task)
		{
			return TaskRun(task, default(CancellationToken));
		}

		public static Task<TResult> TaskRun(Task<TResult> task, CancellationToken cancelToken)
		{
			return Task.Run<TResult>(() => {
				try
				{
					// The task must be unstarted, or Start throws.
					task.Start();
					task.Wait(cancelToken);
				}
				catch (OperationCanceledException)
				{
					if (cancelToken.IsCancellationRequested)
						throw new TaskCanceledException(); //throw to emulate the native cancel async with token as static method does
				}

				return task;
			}, cancelToken);
		}
	}
}

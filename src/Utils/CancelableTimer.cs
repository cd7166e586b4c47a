/*
 * Runs a callback once after a delay, unless Stop cancels it first.
 */
using System;
using System.Threading;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Utils
{
    public class CancelableTimer
    {
        private readonly TimeSpan timespan;
        private readonly Action callback;
        private CancellationTokenSource cancellation;

        public CancelableTimer(TimeSpan timespan, Action callback)
        {
            this.timespan = timespan;
            this.callback = callback;

            this.cancellation = new CancellationTokenSource();
        }

        public void Start()
        {
            CancellationTokenSource cts = this.cancellation; // safe copy
            // Returning false makes the timer fire only once. The captured source lets a Stop
            // called after this Start cancel this run.
            Device.StartTimer(this.timespan, () =>
            {
                if (cts.IsCancellationRequested) return false;

                this.callback.Invoke();
                return false;
            });
        }
        public void Stop()
        {
            // Atomically swaps in a fresh source and cancels the old one, so pending runs are
            // dropped and a later Start works again.
            Interlocked.Exchange(ref this.cancellation, new CancellationTokenSource()).Cancel();
        }
    }

}

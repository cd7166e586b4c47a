/*
 * Each Debounce call stops the pending timer and starts a new one, so the callback fires only
 * after debouceTime quiet milliseconds.
 */
using System;

namespace QuabeRia.Apps.Common.Utils
{
    public class EntryDebouncer
    {
        public delegate void Callback();

        private CancelableTimer timer;
        public void Debounce(int debouceTime, Callback actionCallback)
        {
            timer?.Stop();
            timer = new CancelableTimer(TimeSpan.FromMilliseconds(debouceTime), () => actionCallback.Invoke());
            timer.Start();
        }
    }
}

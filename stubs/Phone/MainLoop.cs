// Stand-in for the phone's UI thread and the Xamarin.Forms platform services a head provides.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace QuabeRia.Phone
{
    /// <summary>The phone's main thread: one loop running the actions posted to it, in order.</summary>
    public static class MainLoop
    {
        private static readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();
        private static int _threadId;

        public static bool IsMainThread => Thread.CurrentThread.ManagedThreadId == _threadId;

        public static void Post(Action action)
        {
            if (!Queue.IsAddingCompleted)
                Queue.TryAdd(action);
        }

        public static Task<T> Invoke<T>(Func<T> func)
        {
            var done = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try
                {
                    done.SetResult(func());
                }
                catch (Exception ex)
                {
                    done.SetException(ex);
                }
            });
            return done.Task;
        }

        public static void Stop() => Queue.CompleteAdding();

        public static void Run()
        {
            _threadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(new MainLoopContext());
            foreach (Action action in Queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[main thread] " + ex);
                }
            }
        }

        private class MainLoopContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => MainLoop.Post(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class PhonePlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => !MainLoop.IsMainThread;

        /// <summary>
        /// Always Light, whereas a device reports the system's light or dark setting.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform { get; } =
            string.Equals(Environment.GetEnvironmentVariable("PHONE_PLATFORM"), "Android", StringComparison.OrdinalIgnoreCase)
                ? Device.Android : Device.iOS;

        public void BeginInvokeOnMainThread(Action action) => MainLoop.Post(action);

        public Ticker CreateTicker() => new PhoneTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                return string.Concat(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(input)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// Fixed sizes stand in for the ones platforms take from the system's text size settings.
        /// </summary>
        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: return 12;
                case NamedSize.Large: return 20;
                case NamedSize.Title: return 28;
                default: return 15;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using (var client = new HttpClient())
            {
                return new MemoryStream(await client.GetByteArrayAsync(uri, cancellationToken));
            }
        }

        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException("No isolated storage on the phone stand-in");

        public void OpenUriAction(Uri uri) => Screen.Print("Opened " + uri);

        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => MainLoop.Post(() =>
            {
                if (!callback())
                    timer.Dispose();
            }), null, interval, interval);
        }

        public void QuitApplication() => MainLoop.Stop();

        /// <summary>
        /// Every native view measures 100 by 20, whatever its content or the constraints, where a
        /// platform measures the real view.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) =>
            new SizeRequest(new Size(100, 20));
    }

    public class PhoneTicker : Ticker
    {
        private Timer _timer;

        /// <summary>
        /// Animations are driven by a 16 ms thread timer posting to the main loop, rather than by
        /// the display's frame callbacks a device uses.
        /// </summary>
        protected override void EnableTimer() =>
            _timer = new Timer(_ => MainLoop.Post(() => SendSignals(-1)), null, 16, 16);

        protected override void DisableTimer()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    public class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources() => new ResourceDictionary();
    }

    public class PhoneDeviceInfo : DeviceInfo
    {
        public override Size PixelScreenSize => new Size(1080, 1920);

        public override Size ScaledScreenSize => new Size(360, 640);

        public override double ScalingFactor => 3;
    }
}

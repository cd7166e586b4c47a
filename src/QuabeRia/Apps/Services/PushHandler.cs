using System;
using System.Collections.Generic;
using QuabeRia.Apps.Common;
using QuabeRia.Apps.Common.DI;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.Views.Settings;
using Xamarin.Forms;

namespace QuabeRia.Apps.Services
{
    /// <summary>
    /// Receives push notifications from the platform and keeps the requested action until a user
    /// is loaded. A ShowNativeSync push opens the native sync page and starts a sync.
    /// </summary>
    public class PushHandler : IPushHandler
    {
        public static PushHandler Shared { get; } = new PushHandler();

        private readonly object _lock = new object();
        private HandlerAction _pendingAction = HandlerAction.None;

        /// <summary>
        /// Raised with the payload of every ShowNativeSync notification.
        /// </summary>
        public event Action<Dictionary<string, object>> OnNativeSyncPushReceived;

        private PushHandler()
        {
        }

        /// <summary>
        /// The action is the notification name, e.g. "ShowNativeSync"; unknown names are ignored.
        /// </summary>
        public void DidReceiveNotification(string name, Dictionary<string, object> payload)
        {
            if (!Enum.TryParse(name, true, out HandlerAction action) || action == HandlerAction.None) return;

            lock (_lock)
            {
                _pendingAction = action;
            }
            OnNativeSyncPushReceived?.Invoke(payload);
        }

        public void PerformPushNavigation()
        {
            PerformPushNavigation(null);
        }

        /// <summary>
        /// Does nothing until the app has a loaded user; the action then runs once.
        /// </summary>
        public void PerformPushNavigation(Dictionary<string, object> payload)
        {
            if (App.CurrentApp?.User == null) return;
            lock (_lock)
            {
                if (_pendingAction != HandlerAction.ShowNativeSync) return;
                _pendingAction = HandlerAction.None;
            }

            Device.BeginInvokeOnMainThread(async () =>
            {
                await App.CurrentApp.PushAsync(DIContainer.Shared.Resolve<NativeSyncSettingsPage>());
                DIContainer.Shared.Resolve<INativeSyncController>().Sync();
            });
        }
    }
}

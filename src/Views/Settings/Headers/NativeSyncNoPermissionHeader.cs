/*
 * The base header with fixed text about missing contacts access, plus a tappable label. The tap
 * asks the platform's ISettingsHelper, found through DependencyService, to open the app settings,
 * and does nothing if no implementation is registered.
 */
using QuabeRia.Apps.Common.PlatformServices;
using static QuabeRia.Apps.Common.Const;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Settings.Headers
{
    public class NativeSyncNoPermissionHeader : NativeSyncHeader
    {
        public NativeSyncNoPermissionHeader() : base("QuabeRia has no access to your contacts. Allow contacts access in Settings to sync folders to this device.")
        {
            var openSettings = new Label { Text = "Open Settings", TextColor = _Const.NAVIGATION_BAR_BACK_COLOR };
            openSettings.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = new Command(() => DependencyService.Get<ISettingsHelper>()?.OpenAppSettings())
            });
            Stack.Children.Add(openSettings);
        }
    }
}

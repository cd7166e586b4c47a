/*
 * Opens the app's settings screen.
 */
namespace QuabeRia.Apps.Common.PlatformServices
{
    public interface ISettingsHelper
    {
        void OpenAppSettings();
    }
}

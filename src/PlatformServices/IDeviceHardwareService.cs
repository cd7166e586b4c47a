using System;

namespace QuabeRia.Apps.Common.PlatformServices
{
    /// <summary>
    /// Platform device queries: model, OS, versions, time zone, device id and name. It also opens a
    /// URI, hides the keyboard and raises OnComlite with a string.
    /// </summary>
    public interface IDeviceHardwareService
    {
        /// <summary>
        /// The event is raised with a string argument, and its name is kept as declared.
        /// </summary>
        event Action<string> OnComlite;

        void Open(string uri);

        string GetDeviceModel();

        string GetOsVersion();

        void HideKeyboard();

        string GetLocalTimeZone();

        string GetAppVersion();

        string GetBuildVersion();

        string GetDeviceId();

        string GetDeviceName();
    }
}

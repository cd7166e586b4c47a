using System.Collections.Generic;

namespace QuabeRia.Apps.Common.PlatformServices
{
    /// <summary>
    /// Handles a received push by name and payload, then performs push navigation.
    /// </summary>
    public interface IPushHandler
    {
        void DidReceiveNotification(string name, Dictionary<string, object> payload);

        void PerformPushNavigation();
    }
}

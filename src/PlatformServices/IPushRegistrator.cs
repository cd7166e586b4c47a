/*
 * Push registration. Registering reports a bool, and an event delivers the received token string.
 */
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.PlatformServices
{
    public delegate void OnRemotePushTokenReceived(string token);

    /// <summary>
    /// Long-backed status, with NotDetermined as zero, followed by Received as 1 and WasRestricted
    /// as 2.
    /// </summary>
    public enum PushTokenStatus : long
    {
        NotDetermined = 0,
        Received,
        WasRestricted,
    }
    
    public interface IPushRegistrator
    {
        Task<bool> RegisterForRemoteNotifications();
        void UnregisterFromRemoteNotifications();
        event OnRemotePushTokenReceived OnTokenReceived;
    }
}

using System;

namespace QuabeRia.Apps.Common.PlatformServices
{
    /// <summary>
    /// Marked Obsolete. It switches a network activity indicator on or off.
    /// </summary>
    [Obsolete]
    public interface INetworkActivityIndicator
    {
        void SetNetworkActivity(bool activity);
    }
}

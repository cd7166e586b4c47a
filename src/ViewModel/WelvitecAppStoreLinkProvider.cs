/*
 * Makes the same platform choice as the other store link provider, with this app's own Android and
 * iOS links; other platforms get null.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.ViewModel
{
    class WelvitecAppStoreLinkProvider : AppLinkProvider
    {
        private static readonly string ANDROID_WELVITEC_LINK = "market://details?id=com.example.pfapp";
        private static readonly string iOS_WELVITEC_LINK = "https://apps.apple.com/us/app/public-folders-app/id0000000002";

        public string GetAppStoreLink()
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                return ANDROID_WELVITEC_LINK;
            }
            else if (Device.RuntimePlatform == Device.iOS)
            {
                return iOS_WELVITEC_LINK;
            }
            return null;
        }
    }
}

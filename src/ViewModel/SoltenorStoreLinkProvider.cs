/*
 * Returns the store link for this app on the current platform: a market link on Android, a store
 * web link on iOS.
 */
using QuabeRia.Apps.Common;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.ViewModel
{
    public class SoltenorStoreLinkProvider : AppLinkProvider
    {
        private static readonly string ANDROID_QUABERIA_LINK = "market://details?id=com.example.contactsapp";
        private static readonly string iOS_QUABERIA_LINK = "https://apps.apple.com/us/app/contacts-app/id0000000001";

        public SoltenorStoreLinkProvider()
        {
        }

        public string GetAppStoreLink()
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                return ANDROID_QUABERIA_LINK;
            }
            else if (Device.RuntimePlatform == Device.iOS)
            {
                return iOS_QUABERIA_LINK;
            }
            // Any other platform gets null, which callers have to handle.
            return null;
        }
    }
}

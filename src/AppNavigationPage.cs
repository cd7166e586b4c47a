/*
 * Styles a Xamarin.Forms navigation bar per platform and, when built around a root page, relays
 * push and pop events to App.CurrentPage if it implements IContentNavigationPage, also notifying
 * popped pages that implement IPopNavigationHandler.
 */
using QuabeRia.Apps.Common.Pages.Interfaces;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common
{
    public class AppNavigationPage : NavigationPage
    {
        public AppNavigationPage(Page root) : base(root)
        {
            Init();

            // Only this constructor subscribes to these events, so pages made with the
            // parameterless constructor get styling but no push or pop relaying.
            this.Popped += AppNavigationPage_Popped;
            this.Pushed += AppNavigationPage_Pushed;
        }

        private void AppNavigationPage_Pushed(object sender, NavigationEventArgs e)
        {
            if (App.CurrentPage is IContentNavigationPage)
                ((IContentNavigationPage)App.CurrentPage).PushedNavigation(e.Page);
        }

        private void AppNavigationPage_Popped(object sender, NavigationEventArgs e)
        {
            // The current app page is told about the pop first, then the popped page itself gets
            // OnLeaveView.
            if (App.CurrentPage is IContentNavigationPage)
                ((IContentNavigationPage)App.CurrentPage).PoppedNavigation(e.Page);

            if (e.Page is IPopNavigationHandler)
                ((IPopNavigationHandler)e.Page).OnLeaveView();
        }

        public AppNavigationPage()
        {
            Init();
        }


        private void Init()
        {
            this.BarBackgroundColor = Const._Const.NAVIGATION_BAR_BACK_COLOR;

            // Android gets a transparent page background and the title color for bar text, while
            // other platforms use the item color.
            if (Device.RuntimePlatform == Device.Android)
            {
                this.BackgroundColor = Color.Transparent;
                this.BarTextColor = Const._Const.NAVIGATION_BAR_TITLE_COLOR;
            }
            else
            {
                this.BarTextColor = Const._Const.NAVIGATION_BAR_ITEM_COLOR;
            }
        }

    }
}

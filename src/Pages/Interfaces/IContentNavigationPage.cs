/*
 * Callbacks a page receives on push and pop. The pop and push callbacks are given the neighbouring
 * Xamarin.Forms Page.
 */
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Pages.Interfaces
{
    public interface IContentNavigationPage
    {
        void OnPushViewController();
        void PoppedNavigation(Page prevPage);
        void PushedNavigation(Page nextPage);
    }
}

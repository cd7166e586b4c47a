/*
 * Declares an empty view model for the web view page and a WebView subclass that adds no members
 * of its own.
 */
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.ViewModel
{
    public class WebViewPageViewModel : BaseViewModel
    {
        #region Constructors
        public WebViewPageViewModel()
        {
        }
        #endregion Constructors
    }

    public class SignInWebView : WebView
{
        #region Constructors
        public SignInWebView()
        {
        }
        #endregion Constructors
}
}

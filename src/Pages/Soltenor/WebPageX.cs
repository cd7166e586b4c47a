/*
 * Runs a browser sign-in inside a WebView and turns the authorization code into tokens. Setting
 * urlstr loads the authorize page. WebView_Navigating watches every navigation for the app's
 * callback URL. On the first match it cancels the load, parses the result, and calls ExchangeCode,
 * which posts the code to the token endpoint derived from urlstr and passes the tokens to the
 * app's view model. Success pops the page and raises OnComplete. Any other outcome pops the page,
 * with an alert unless the user cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Identity;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.ViewModel.Soltenor;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Pages.Soltenor
{
    /// <summary>
    /// Browser sign-in inside the app: shows the authorize page of urlstr, catches the redirect to
    /// the app's callback, trades the code for tokens, pops itself and raises OnComplete.
    /// </summary>
    public class WebPageX : ContentPage
    {
        readonly WebView _webView = new WebView();
        string _urlstr;
        /// <summary>
        /// Set on the first callback and never cleared, so later navigations to the callback are
        /// ignored and a code is exchanged at most once.
        /// </summary>
        bool _isRedirected;

        public event Action OnComplete;

        public string urlstr
        {
            get { return _urlstr; }
            set
            {
                _urlstr = value;
                // ExchangeCode reads this value again later for the token endpoint and the client
                // id, so it must stay the authorize URL.
                _webView.Source = value;
            }
        }

        public WebPageX()
        {
            Title = "Sign In";
            _webView.Navigating += WebView_Navigating;
            Content = _webView;
        }

        private async void WebView_Navigating(object sender, WebNavigatingEventArgs e)
        {
            // The prefix match ignores case. Any other URL loads normally.
            if (_isRedirected || e.Url == null || !e.Url.StartsWith(Config.MobileAppSigninCallback, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Cancelling keeps the WebView from trying to load the app's callback URL itself.
            e.Cancel = true;
            _isRedirected = true;
            var result = AuthorizationResult.FromUri(e.Url);
            try
            {
                // Success needs both a Success status and a token exchange that returned true. A
                // Success status whose exchange returns false falls through to the alert.
                if (result.Status == AuthorizationStatus.Success && await ExchangeCode(result.Code))
                {
                    // The page is popped before OnComplete is raised, so handlers run with this
                    // page already gone.
                    await Navigation.PopAsync();
                    OnComplete?.Invoke();
                    return;
                }
                // A user cancel closes the page without an alert.
                if (result.Status != AuthorizationStatus.UserCancel)
                {
                    await DisplayAlert("Oops! The error occurred", result.ErrorDescription ?? result.Error ?? "The sign-in did not return any token.", "Ok");
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                await DisplayAlert("Oops! The error occurred", "Couldn't excecute the HTTP request. Try it later. Code: " + ex.Message, "Ok");
            }
            // Every path other than a completed exchange ends here and leaves the sign-in page.
            await Navigation.PopAsync();
        }

        /// <summary>
        /// Same exchange as SignInViewModel.CodeService_OnCodeReceived. The token endpoint and
        /// client id are those of the authorize request in urlstr.
        /// </summary>
        private async Task<bool> ExchangeCode(string code)
        {
            var authorizeUri = new Uri(urlstr);
            var tokenHandler = new MSIdentityTokenHandler();
            tokenHandler.InvalidateReefreshToken();

            var request = new HttpRequestMessage(HttpMethod.Post, authorizeUri.GetLeftPart(UriPartial.Path).Replace("/authorize", "/token"));
            request.Headers.UserAgent.ParseAdd(Config.AgentName);
            // client_id comes from the authorize URL when present, else Config.MsClientId.
            // redirect_uri is the same callback that was caught in WebView_Navigating.
            request.Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["client_id"] = QueryValue(authorizeUri, "client_id") ?? Config.MsClientId,
                ["client_info"] = "1",
                ["scope"] = "EWS.AccessAsUser.All offline_access openid profile User.Read",
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = Config.MobileAppSigninCallback
            });

            // The response is disposed at once. The result is read from the handler's
            // InternalMSALData afterwards.
            using (await tokenHandler.CustomSendAsync(request, CancellationToken.None))
            {
            }

            var data = tokenHandler.InternalMSALData;
            // With no token data the exchange counts as failed, and the caller shows its alert.
            if (data == null)
            {
                return false;
            }

            // Smtp is null when the id token carries none of preferred_username, upn or email.
            await App.CurrentApp.ViewModel.ReceiveMSALToken(new IdentityOAuthResponse()
            {
                Smtp = Decoder.DecodeToken(data.IdToken),
                RefreshToken = data.RefreshToken,
                IdToken = data.IdToken
            });
            return true;
        }

        /// <summary>
        /// Splits each pair on its first '=' only and turns '+' into a space before unescaping. For
        /// "?client_id=abc&amp;s=a+b%20c", client_id gives "abc" and s gives "a b c". A missing
        /// name gives null.
        /// </summary>
        static string QueryValue(Uri uri, string name) => uri.Query.TrimStart('?').Split('&')
            .Select(p => p.Split(new[] { '=' }, 2))
            .Where(p => p.Length == 2 && p[0] == name)
            .Select(p => Uri.UnescapeDataString(p[1].Replace('+', ' ')))
            .FirstOrDefault();
    }
}

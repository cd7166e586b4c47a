/*
 * Backs the sign-in screen through four commands. A tap runs an interactive MSAL sign-in through
 * the app's identity service. A long press runs a browser-based authorization-code flow: on
 * Android a browser returns a code, which is exchanged at the token endpoint and passed to the app
 * view model; on other platforms a WebPageX page is pushed and its OnComplete event finishes the
 * flow. All routes end the same way, with an optional tenant lookup, a successful-login trace and
 * CurrentApp.Init, and failures reach the page through SignInError.
 */
using QuabeRia.Apps.Common.Http;
using QuabeRia.Apps.Common.Identity;
using QuabeRia.Apps.Common.Pages;
using QuabeRia.Apps.Common.Pages.Soltenor;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.Utils;
using Microsoft.Identity.Client;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.ViewModel.Soltenor
{
    public class SignInViewModel : BaseViewModel
    {
        private readonly Command _SignInTapCommand;
        private readonly Command _SelectPopularProvider;
        private readonly Command _WelvitecDownloadPageCommand;
        private readonly Command _LongPressCommand;

        /// <summary>
        /// showDetails is true only for the RequestFailedException case in SignInWithMSAL;
        /// errorMessage is user-facing text.
        /// </summary>
        public delegate void SignInErrorDelegate(bool showDetails, string errorMessage, Exception ex);

        public event SignInErrorDelegate SignInError;

        public SignInViewModel()
        {
            this._SignInTapCommand = new Command(async () => await SignInTapEvent());
            this._WelvitecDownloadPageCommand = new Command(OpenWelvitecDownloadPage);
            this._SelectPopularProvider = new Command(OpenPopularProvidersFlow);
            this._LongPressCommand = new Command(async () => await LongPressCommandEvent());
        }

        public Command SignInTapCommand
        {
            get { return _SignInTapCommand; }
        }

        public Command SelectPopularProviderCommand
        {
            get { return _SelectPopularProvider; }
        }

        public Command WelvitecDownloadPageCommand
        {
            get { return _WelvitecDownloadPageCommand; }
        }

        public Command LongPressCommand
        {
            get { return _LongPressCommand; }
        }

        private void OpenPopularProvidersFlow()
        {
            this.CurrentApp.PushAsync(new UnsupportedServerPage { BindingContext = UnsupportedServerViewModel.ForOffice365() });
        }

        private void OpenWelvitecDownloadPage()
        {
            this.CurrentApp.PushAsync(new DownloadSoltenorPage { BindingContext = DownloadSoltenorViewModel.ForOffice365() });
        }

        private async Task SignInTapEvent()
        {
            await SignInWithMSAL();
        }

        private async Task LongPressCommandEvent()
        {
            await SignInWithUserAgent();
        }

        /// <summary>
        /// Signin flow with MSAL
        /// </summary>
        private async Task SignInWithMSAL()
        {
            // The busy guard applies only on Android; on other platforms a repeated tap starts
            // another sign-in.
            if (Device.RuntimePlatform == Device.Android && IsBusy)
            {
                return;
            }

            try
            {
                IsBusy = true;

                // A false result without an exception leaves the user on this page and raises no
                // error.
                bool signedIn = await CurrentApp.MicrosoftIdentityService.SignIn();
                if (signedIn)
                {
                    /**
                     * SignIn event with o365. That's the first identify flow for o365.
                     */
                    IDictionary<string, string> analyticsParams = null;

                    // The tenant lookup is best effort: any failure is swallowed and the trace is
                    // still sent, with null parameters.
                    try
                    {
                        var cancelUserToken = new CancellationTokenSource();
                        var accessToken = CurrentApp.AccessToken;

                        if (!string.IsNullOrEmpty(accessToken))
                        {
                            var meService = Http.Services.ServiceFactory.CreateMeService();
                            var receivedUser = await meService.Me(cancelUserToken.Token);

                            // A TenantId of zero or less counts as absent, so analyticsParams
                            // stays null.
                            if (receivedUser != null && receivedUser.TenantId > 0)
                            {
                                analyticsParams = new Dictionary<string, string>();
                                analyticsParams.Add("TenantId", receivedUser.TenantId.ToString());
                            }
                        }
                    }
                    catch
                    {
                    }

                    DependencyService.Get<IMobileAnalytics>().Trace(MobileAnalyticsKeys.Successful_o365_login, analyticsParams);

                    this.NavigateToApp();
                }
            }
            catch (MsalException ex)
            {
                // If auth cancelled via UI, we don't have to declare it as an error.
                if (!ex.ErrorCode.Equals("authentication_canceled") && !ex.ErrorCode.Equals("access_denied"))
                {
                    SignInError?.Invoke(false, "Microsoft Graph return the error: " + ex.Message, ex);
                }
            }
            catch (RequestFailedException ex)
            {
                SignInError?.Invoke(true, "Couldn't excecute the HTTP request. Try it later.", ex);
            }
            catch (Exception ex)
            {
                // Every other exception, not only network ones, gets this network message.
                SignInError?.Invoke(false, "Network is unavailable. Please, check it and try again!", ex);
            }
            finally
            {
                // Runs after NavigateToApp too, so busy is cleared once the app has started.
                IsBusy = false;
            }
        }

        /// <summary>
        /// sign in with user agent
        /// </summary>
        private async Task SignInWithUserAgent()
        {
            if (Device.RuntimePlatform == Device.Android && IsBusy)
            {
                return;
            }

            try
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    var shareService = DependencyService.Get<IShareService>();
                    // The template's MsSignInHost is replaced by SignInHost, then the first format
                    // slot gets the client id and the second gets a new GUID for each attempt.
                    string sUrl = string.Format(Config.SignInMS_Uri.Replace(Config.MsSignInHost, Config.SignInHost), Config.MsClientId, Guid.NewGuid().ToString());

                    var canc = new CancellationTokenSource();
                    // ConfigureAwait(false) lets the rest of this method run off the UI thread,
                    // which is why completion is posted back with BeginInvokeOnMainThread.
                    var result = await shareService.Browser(App.MainActivity, sUrl, Config.MobileAppSigninCallback, canc.Token).ConfigureAwait(false);

                    // A null result or any non-success status ends the flow silently, with no
                    // error raised.
                    if (result != null)
                    {
                        if (result.Status == AuthorizationStatus.Success)
                        {
                            // IsBusy is set only after the browser returns; the finally below
                            // clears it when the exchange ends.
                            this.IsBusy = true;
                            await CodeService_OnCodeReceived(result.Code);
                            Device.BeginInvokeOnMainThread(() => WebPage_OnComplete());
                        }
                    }
                }
                else 
                {
                    // This method returns right after the push; the sign-in completes only when
                    // the page raises OnComplete.
                    var webPage = new WebPageX();

                    webPage.OnComplete += WebPage_OnComplete;
                    webPage.urlstr = string.Format(Config.SignInMS_Uri.Replace(Config.MsSignInHost, Config.SignInHost), Config.MsClientId, Guid.NewGuid().ToString());
                    await App.CurrentPage.Navigation.PushAsync(webPage);
                }
            }
            catch (Exception ex)
            {
                // Failures in the code exchange land here, including the InvalidOperationException
                // for a missing token, with the exception message appended.
                SignInError?.Invoke(false, "Couldn't excecute the HTTP request. Try it later. Code: " + ex.Message, ex);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task CodeService_OnCodeReceived(string code)
        {
            var _identityTokenHandler = new MSIdentityTokenHandler();

            // Invalidated before the code-exchange request is built and sent.
            _identityTokenHandler.InvalidateReefreshToken();
            var request = new HttpRequestMessage()
            {
                Method = HttpMethod.Post,
                RequestUri = new System.Uri(Config.SignInHost + "common/oauth2/v2.0/token"),
            };

            request.Headers.UserAgent.ParseAdd("QuabeRiaApp");

            // Form body of an authorization_code grant; in OAuth2 the redirect_uri must match the
            // one used when the code was issued.
            string requestBody =
$"client_id={Config.MsClientId}&client_info=1&scope=EWS.AccessAsUser.All+offline_access+openid+profile+User.Read&grant_type=authorization_code&code={code}&redirect_uri=quabeRiaPFAppSigninCallback%3A%2F%2Fauth";

            HttpResponseMessage result;

            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(requestBody)))
            {

                // StreamContent reads ms while the request is sent, so the send has to finish
                // inside this using block, before ms is disposed.
                request.Content = new StreamContent(ms);

                result = await _identityTokenHandler.CustomSendAsync(request, default(CancellationToken));
                // The response is disposed at once; only its StatusCode is used later, in the
                // error text.
                result.Dispose();

            }

            // The outcome is read from InternalMSALData, not from the HTTP result. When it is
            // null, no token was saved and the sign-in fails.
            if (_identityTokenHandler.InternalMSALData != null)
            {

                // Success is judged by whether the handler stored token data, not by the HTTP
                // status.
                await SendAuthenticationResult(_identityTokenHandler.InternalMSALData);

            }
            else
            {
                // For example, a 400 response with no stored data gives "The sign-in did not
                // return any token (400).".
                throw new InvalidOperationException("The sign-in did not return any token (" + (int)result.StatusCode + ").");
            }

        }

        private Task SendAuthenticationResult(InternalMSALData internalData)
        {
            // The decoded ID token supplies the SMTP user name sent along with the refresh and ID
            // tokens.
            string smtpUserName = Pages.Soltenor.Decoder.DecodeToken(internalData.IdToken);
            IdentityOAuthResponse oauthResponse = new IdentityOAuthResponse() { Smtp = smtpUserName, RefreshToken = internalData.RefreshToken, IdToken = internalData.IdToken };

            // Returns the app view model's task, which CodeService_OnCodeReceived awaits, so its
            // failures reach SignInWithUserAgent's catch.
            return App.CurrentApp.ViewModel.ReceiveMSALToken(oauthResponse);

        }

        /// <summary>
        /// Completion step shared by both browser-login routes. It repeats the post-login step of
        /// SignInWithMSAL: an optional tenant lookup, the trace, then app start.
        /// </summary>
        private async void WebPage_OnComplete()
        {
            // async void with only the lookup inside try: a failure in the trace or in
            // NavigateToApp is not reported through SignInError.
            IDictionary<string, string> analyticsParams = null;
            try
            {
                // The token source is never cancelled, so the Me call runs until it completes or
                // fails.
                var cancelUserToken = new CancellationTokenSource();
                var accessToken = CurrentApp.AccessToken;

                if (!string.IsNullOrEmpty(accessToken))
                {
                    var meService = Http.Services.ServiceFactory.CreateMeService();
                    var receivedUser = await meService.Me(cancelUserToken.Token);

                    if (receivedUser != null && receivedUser.TenantId > 0)
                    {
                        analyticsParams = new Dictionary<string, string>();
                        analyticsParams.Add("TenantId", receivedUser.TenantId.ToString());
                    }
                }
            }
            catch
            {
            }

            DependencyService.Get<IMobileAnalytics>().Trace(MobileAnalyticsKeys.Successful_o365_login, analyticsParams);
            this.NavigateToApp();
        }

        private void NavigateToApp()
        {
            // Every successful route ends here; starting the app is left to CurrentApp.Init.
            CurrentApp.Init();
        }
    }
}

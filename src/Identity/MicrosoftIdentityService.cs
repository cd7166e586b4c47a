using System;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Microsoft.Identity.Client.Extensibility;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Identity
{
    /// <summary>
    /// Interactive Microsoft sign-in through MSAL. The tokens MSAL receives pass through an
    /// MSIdentityTokenHandler, which keeps the refresh token MSAL does not expose.
    /// </summary>
    public class MicrosoftIdentityService
    {
        /// <summary>
        /// openid, profile and offline_access are added by MSAL itself.
        /// </summary>
        static readonly string[] Scopes = { "User.Read", "EWS.AccessAsUser.All" };

        /// <summary>
        /// Set by the platform head to let MSAL sign in through the phone's own browser.
        /// </summary>
        public static Func<ICustomWebUi> CustomWebUiFactory { get; set; }

        readonly Func<IdentityOAuthResponse, Task> _onToken;
        readonly MSIdentityTokenHandler _tokenHandler = new MSIdentityTokenHandler();
        readonly IPublicClientApplication _application;

        MicrosoftIdentityService(Func<IdentityOAuthResponse, Task> onToken)
        {
            _onToken = onToken;
            _application = PublicClientApplicationBuilder.Create(Config.MsClientId)
                .WithAuthority(Config.SignInHost + "common")
                .WithInstanceDiscovery(Config.SignInHost == Config.MsSignInHost)
                .WithRedirectUri(Config.MobileAppSigninCallback)
                .WithHttpClientFactory(new HttpClientFactory(_tokenHandler))
                .Build();
        }

        public static MicrosoftIdentityService Create(Func<IdentityOAuthResponse, Task> onToken) => new MicrosoftIdentityService(onToken);

        /// <summary>
        /// Returns true once onToken has finished with the new tokens. Throws MsalException, with
        /// ErrorCode "authentication_canceled" when the user closes the sign-in.
        /// </summary>
        public async Task<bool> SignIn()
        {
            _tokenHandler.InvalidateReefreshToken();

            var builder = _application.AcquireTokenInteractive(Scopes).WithPrompt(Prompt.SelectAccount);
            if (Device.RuntimePlatform == Device.Android && App.MainActivity != null)
            {
                builder = builder.WithParentActivityOrWindow(App.MainActivity);
            }
            if (CustomWebUiFactory != null)
            {
                builder = builder.WithCustomWebUi(CustomWebUiFactory());
            }

            var result = await builder.ExecuteAsync();
            var tokens = _tokenHandler.InternalMSALData;
            if (result == null || tokens == null)
            {
                return false;
            }

            await _onToken(new IdentityOAuthResponse()
            {
                Smtp = result.Account?.Username ?? Pages.Soltenor.Decoder.DecodeToken(result.IdToken),
                RefreshToken = tokens.RefreshToken,
                IdToken = result.IdToken ?? tokens.IdToken
            });
            return true;
        }

        public async Task SignOut()
        {
            foreach (var account in await _application.GetAccountsAsync())
            {
                await _application.RemoveAsync(account);
            }
        }

        sealed class HttpClientFactory : IMsalHttpClientFactory
        {
            readonly HttpClient _httpClient;

            public HttpClientFactory(HttpMessageHandler handler)
            {
                _httpClient = new HttpClient(handler);
            }

            public HttpClient GetHttpClient() => _httpClient;
        }
    }
}

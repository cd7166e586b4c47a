using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using QuabeRia.Apps.Common.Http;
using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Identity
{
    /// <summary>
    /// The QuabeRia token exchange: the Microsoft tokens are posted to the API, which answers with
    /// the API's own TokenPair.
    /// </summary>
    public class SignInService
    {
        const string signInQuery = "signin/o365";

        /// <summary>
        /// Throws RequestFailedException when the API refuses the tokens.
        /// </summary>
        public async Task<TokenPair> SendMSALToken(IdentityOAuthResponse response)
        {
            var client = new QuabeRiaApiClient(signInQuery);
            var result = await client.RequestThrowable(response, CancellationToken.None);
            var tokenPair = string.IsNullOrEmpty(result) ? null : JsonConvert.DeserializeObject<TokenPair>(result);
            if (string.IsNullOrEmpty(tokenPair?.AccessToken))
            {
                throw new InvalidOperationException("The sign-in reply holds no access token.");
            }

            tokenPair.SmtpUser = tokenPair.SmtpUser ?? response.Smtp;
            return tokenPair;
        }
    }
}

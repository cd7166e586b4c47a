using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace QuabeRia.Apps.Common.Identity
{
    /// <summary>
    /// Keeps the tokens of the last successful token endpoint reply that passed through it, which
    /// MSAL itself does not expose (the refresh token).
    /// </summary>
    public class MSIdentityTokenHandler : HttpClientHandler
    {
        /// <summary>
        /// Null until a token reply carrying an id or refresh token has been read.
        /// </summary>
        internal InternalMSALData InternalMSALData { get; private set; }

        public void InvalidateReefreshToken()
        {
            InternalMSALData = null;
        }

        public Task<HttpResponseMessage> CustomSendAsync(HttpRequestMessage request, CancellationToken cancellationToken) => SendAsync(request, cancellationToken);

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The token endpoint only takes a form body.
            if (request.Content != null && request.Content.Headers.ContentType == null)
            {
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/x-www-form-urlencoded");
            }

            var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

            if (response.IsSuccessStatusCode && response.Content != null
                && request.RequestUri.AbsolutePath.EndsWith("/token", StringComparison.OrdinalIgnoreCase))
            {
                // Buffered, so MSAL can still read the body.
                await response.Content.LoadIntoBufferAsync().ConfigureAwait(false);
                try
                {
                    var data = JsonConvert.DeserializeObject<InternalMSALData>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                    if (data != null && (!string.IsNullOrEmpty(data.IdToken) || !string.IsNullOrEmpty(data.RefreshToken)))
                    {
                        InternalMSALData = data;
                    }
                }
                catch (JsonException)
                {
                }
            }

            return response;
        }
    }
}

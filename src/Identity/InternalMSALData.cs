/*
 * Json.NET fills these properties from the snake_case fields of a token endpoint reply.
 * MSIdentityTokenHandler deserialises successful /token responses into it and keeps the instance
 * only when an id or refresh token is present.
 */
using Newtonsoft.Json;
using QuabeRia.Apps.Common.ViewModel.Soltenor;

namespace QuabeRia.Apps.Common.Identity
{
    /// <summary>
    /// Token fields of a reply from the Microsoft token endpoint.
    /// </summary>
    [JsonObject]
    [Preserve(AllMembers = true)]
    internal class InternalMSALData : OAuth2ResponseBase
    {
        [JsonProperty(PropertyName = "id_token")]
        public string IdToken { get; set; }

        [JsonProperty(PropertyName = "refresh_token")]
        public string RefreshToken { get; set; }

        [JsonProperty(PropertyName = "access_token")]
        public string AccessToken { get; set; }

        [JsonProperty(PropertyName = "client_info")]
        public string ClientInfo { get; set; }

        /// <summary>
        /// The OAuth 2.0 lifetime of the access token in seconds.
        /// </summary>
        [JsonProperty(PropertyName = "expires_in")]
        public long ExpiresIn { get; set; }
    }
}

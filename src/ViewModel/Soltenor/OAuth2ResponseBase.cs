/*
 * Error and claims fields of an OAuth2 JSON response, read with Newtonsoft.Json. Each property's
 * JSON key comes from an OAuth2ResponseBaseClaim constant, so renaming a property leaves the
 * mapping unchanged. ErrorCodes maps a JSON array and the rest map strings.
 */
using Newtonsoft.Json;

namespace QuabeRia.Apps.Common.ViewModel.Soltenor
{
    [JsonObject]
    [Preserve(AllMembers = true)]
    internal class OAuth2ResponseBase
    {
        [JsonProperty(PropertyName = OAuth2ResponseBaseClaim.Error)]
        public string Error { get; set; }

        [JsonProperty(PropertyName = OAuth2ResponseBaseClaim.SubError)]
        public string SubError { get; set; }

        [JsonProperty(PropertyName = OAuth2ResponseBaseClaim.ErrorDescription)]
        public string ErrorDescription { get; set; }

        [JsonProperty(PropertyName = OAuth2ResponseBaseClaim.ErrorCodes)]
        public string[] ErrorCodes { get; set; }

        [JsonProperty(PropertyName = OAuth2ResponseBaseClaim.CorrelationId)]
        public string CorrelationId { get; set; }

        [JsonProperty(PropertyName = OAuth2ResponseBaseClaim.Claims)]
        public string Claims { get; set; }
    }
}

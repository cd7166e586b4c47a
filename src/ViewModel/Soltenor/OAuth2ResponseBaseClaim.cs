/*
 * JSON key names used by OAuth2ResponseBase; changing a value changes which key is read into that
 * property.
 */
namespace QuabeRia.Apps.Common.ViewModel.Soltenor
{
    internal class OAuth2ResponseBaseClaim
    {
        public const string Claims = "claims";
        public const string Error = "error";
        public const string SubError = "suberror";
        public const string ErrorDescription = "error_description";
        public const string ErrorCodes = "error_codes";
        public const string CorrelationId = "correlation_id";
    }
}

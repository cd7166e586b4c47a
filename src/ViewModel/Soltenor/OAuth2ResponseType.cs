/*
 * Holds the OAuth 2.0 response_type value that requests an authorization code.
 */
namespace QuabeRia.Apps.Common.ViewModel.Soltenor
{
    static class OAuth2ResponseType
    {
        public const string Code = "code";
    }
}

using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Services.User
{
    /// <summary>
    /// Returns an access token string or a TokenPair.
    /// </summary>
    public interface ITokenProvider
    {
        string GetAccessToken();

        TokenPair GetTokenPair();
    }
}

using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Services.User
{
    /// <summary>
    /// Adds saving and clearing to the token provider contract.
    /// </summary>
    public interface ITokenStorage : ITokenProvider
    {
        void Clean();

        void SaveAccessToken(string accessToken);

        void SaveTokenPair(TokenPair tokenPair);
    }
}

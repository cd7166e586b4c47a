namespace QuabeRia.Apps.Common.Identity
{
    /// <summary>
    /// The Microsoft tokens handed to the QuabeRia token exchange.
    /// </summary>
    public class IdentityOAuthResponse
    {
        public string Smtp { get; set; }

        public string RefreshToken { get; set; }

        public string IdToken { get; set; }
    }
}

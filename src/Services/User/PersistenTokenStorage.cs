/*
 * Keeps the access token, auth ticket and SMTP user in local storage under three Config keys, and
 * reads and writes storage on each call. SaveTokenPair writes each part separately and skips a
 * missing ticket or SMTP user. GetTokenPair reads the parts back and parses the ticket into a
 * Guid. Clean writes null to all three keys.
 */
using System;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.PlatformServices;

namespace QuabeRia.Apps.Common.Services.User
{
    public class PersistenTokenStorage : ITokenStorage, ITokenProvider
    {
        private readonly ILocalStorageService LocalStorageService;

        private string CachedAccessToken;
        private TokenPair CachedTokenPair;

        public PersistenTokenStorage(ILocalStorageService localStorageService)
        {
            LocalStorageService = localStorageService;
        }

        public void Clean()
        {
            LocalStorageService.SetValue(Config.AccessTokenParam, null);
            LocalStorageService.SetValue(Config.AuthTicketParam, null);
            LocalStorageService.SetValue(Config.SmtpParam, null);
        }

        public string GetAccessToken()
        {
            // Reads storage on every call rather than returning the cached field.
            var value = LocalStorageService.GetValue(Config.AccessTokenParam);
            CachedAccessToken = value;
            return value;
        }

        public TokenPair GetTokenPair()
        {
            var accessToken = GetAccessToken();

            var ticketStr = LocalStorageService.GetValue(Config.AuthTicketParam);
            var smtpUser = LocalStorageService.GetValue(Config.SmtpParam);

            Guid? authTicket = null;
            // The ticket is saved in "N" format (32 hex digits, no hyphens), which this Guid
            // constructor accepts. A malformed stored string makes it throw FormatException.
            if (!string.IsNullOrEmpty(ticketStr))
                authTicket = new Guid(ticketStr);

            var tokenPair = new TokenPair
            {
                AccessToken = accessToken,
                AuthTicket = authTicket,
                SmtpUser = smtpUser
            };
            CachedTokenPair = tokenPair;
            return tokenPair;
        }

        public void SaveAccessToken(string accessToken)
        {
            LocalStorageService.SetValue(Config.AccessTokenParam, accessToken);
        }

        public void SaveTokenPair(TokenPair tokenPair)
        {
            if (tokenPair == null) return;
            // The access token is written even when null, which clears the stored one. A missing
            // ticket or empty SMTP user leaves the earlier stored value in place.
            SaveAccessToken(tokenPair.AccessToken);
            if (tokenPair.AuthTicket.HasValue && tokenPair.AuthTicket.HasValue)
                LocalStorageService.SetValue(Config.AuthTicketParam, tokenPair.AuthTicket.Value.ToString("N"));
            if (!string.IsNullOrEmpty(tokenPair.SmtpUser))
                LocalStorageService.SetValue(Config.SmtpParam, tokenPair.SmtpUser);
        }
    }
}

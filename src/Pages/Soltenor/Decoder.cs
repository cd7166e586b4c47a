using System;
using System.Text;
using Newtonsoft.Json.Linq;

namespace QuabeRia.Apps.Common.Pages.Soltenor
{
    public static class Decoder
    {
        /// <summary>
        /// The user's SMTP address from an id_token: preferred_username, else upn, else email.
        /// Null when the token has none of them.
        /// </summary>
        public static string DecodeToken(string jwt)
        {
            var parts = jwt?.Split('.');
            if (parts == null || parts.Length < 2)
            {
                return null;
            }

            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
            var claims = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(payload)));
            return (string)(claims["preferred_username"] ?? claims["upn"] ?? claims["email"]);
        }
    }
}

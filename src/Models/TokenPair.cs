using System;

namespace QuabeRia.Apps.Common.Models
{
    /// <summary>
    /// The QuabeRia API credentials: bearer token, auth ticket header and the user's address.
    /// </summary>
    public class TokenPair
    {
        public string AccessToken { get; set; }
        public Guid? AuthTicket { get; set; }
        public string SmtpUser { get; set; }
    }
}

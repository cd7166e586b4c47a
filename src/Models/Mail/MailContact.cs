using System;

namespace QuabeRia.Apps.Common.Models.Mail
{
    /// <summary>
    /// A mail sender or recipient.
    /// </summary>
    [Serializable]
    public class MailContact
    {
        public string Name { get; set; }
        public string Email { get; set; }
    }
}

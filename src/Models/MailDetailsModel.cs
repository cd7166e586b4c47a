/*
 * Carries a message's recipients, attachments and HTML body.
 */
using System;
using System.Collections.Generic;
using QuabeRia.Apps.Common.Models.MailRelated;
using Newtonsoft.Json;

namespace QuabeRia.Apps.Common.Models
{
    [Serializable]
    public class MailDetailsModel
    {
        /// <summary>
        /// Json.NET reads and writes this as "UniqueId".
        /// </summary>
        [JsonProperty(PropertyName = "UniqueId")]
        public string Id { get; set; }

        public List<Mail.MailContact> To { set; get; }
        public List<Mail.MailContact> Cc { set; get; }
        public List<Mail.MailContact> Bcc { set; get; }

        public List<MailAttachment> Attachments { get; set; }

        public string BodyHtml { get; set; }
    }
}

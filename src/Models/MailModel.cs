/*
 * Describes a message in a folder with its sender, recipients, sent time, text and flags; several
 * properties use other JSON names.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace QuabeRia.Apps.Common.Models
{
    [Serializable]
    public class MailModel
    {
        /// <summary>
        /// A static, writable field, so assigning it anywhere changes IsPost for every instance.
        /// </summary>
        public static string POST_MESSAGE_CLASS = "IPM.Post";

        [JsonProperty(PropertyName = "UniqueId")]
        public string Id { get; set; }
        public string FolderId { get; set; }

        public string MessageClass { set; get; }

        public string Subject { get; set; }

        public Mail.MailContact From { set; get; }

        public List<Mail.MailContact> To { set; get; }
        public List<Mail.MailContact> Cc { set; get; }
        public List<Mail.MailContact> Bcc { set; get; }

        /// <summary>
        /// Serialized as "Sent"; Body below is serialized as "Preview".
        /// </summary>
        [JsonProperty(PropertyName = "Sent")]
        public DateTime SentAt { get; set; }

        [JsonProperty(PropertyName = "Preview")]
        public string Body { get; set; }

        public string BodyHtml { get; set; }

        public bool IsRead { get; set; }

        public bool HasAttachments { get; set; }

        /// <summary>
        /// Case-insensitive prefix match, so "ipm.post.custom" gives true; a null MessageClass
        /// gives false.
        /// </summary>
        public bool IsPost => MessageClass?.StartsWith(POST_MESSAGE_CLASS, StringComparison.OrdinalIgnoreCase) ?? false;
    }
}

/*
 * Stores one mail as a Realm record: scalar fields map directly, the sender is a linked record and
 * the To, Cc and Bcc lists are JSON strings.
 */
using System;
using Realms;

namespace QuabeRia.Apps.Common.Models
{
    /// <summary>
    /// Realm record for a mail; the recipient lists are stored as JSON.
    /// </summary>
    public class MailDatabaseObject : RealmObject
    {
        /// <summary>
        /// Each record is found by Id, so no two mails may share it.
        /// </summary>
        [PrimaryKey]
        public string Id { get; set; }

        public string FolderId { get; set; }

        public string MessageClass { get; set; }

        public string Subject { get; set; }

        public MailContactDatabaseObject From { get; set; }

        public string ToJson { get; set; }

        public string CcJson { get; set; }

        public string BccJson { get; set; }

        public DateTimeOffset SentAt { get; set; }

        public string Body { get; set; }

        public string BodyHtml { get; set; }

        public bool IsRead { get; set; }

        public bool HasAttachments { get; set; }
    }
}

using Realms;

namespace QuabeRia.Apps.Common.Models
{
    /// <summary>
    /// Realm record for one attachment of a stored mail.
    /// </summary>
    public class MailAttachmentDatabaseObject : RealmObject
    {
        public string Id { get; set; }

        public string MailId { get; set; }

        public string FolderId { get; set; }

        public string Name { get; set; }

        public long Size { get; set; }

        public string Type { get; set; }

        public bool IsInline { get; set; }

        public string ContentId { get; set; }
    }
}

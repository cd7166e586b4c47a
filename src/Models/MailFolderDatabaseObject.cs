/*
 * Realm-persisted mail folder record with its parent's entry id, total and unread counts, and a
 * watermark string.
 */
using Realms;

namespace QuabeRia.Apps.Common.Models
{
    public class MailFolderDatabaseObject : RealmObject
    {
        /// <summary>
        /// Realm treats this as the primary key, so each stored folder needs a distinct entry id.
        /// </summary>
        [PrimaryKey]
        public string Base64EntryId { get; set; }

        public string ParentBase64EntryId { get; set; }

        public string Name { get; set; }

        public int ItemsCount { get; set; }

        public int UnreadItemsCount { get; set; }

        public string Watermark { get; set; }
    }
}

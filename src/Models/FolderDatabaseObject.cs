/*
 * Realm-persisted folder record storing its own and its parent's base64 entry ids, a name, a byte
 * type code and an item count.
 */
using Realms;

namespace QuabeRia.Apps.Common.Models
{
    public class FolderDatabaseObject : RealmObject
    {
        public string Base64EntryId { get; set; }

        public string ParentBase64EntryId { get; set; }

        public string Name { get; set; }

        public byte Type { get; set; }

        public int ItemsCount { get; set; }
    }
}

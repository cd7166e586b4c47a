/*
 * Realm-persisted record that pairs a device item and folder id with an Exchange item and folder
 * entry id, plus numeric type and action codes and an unsynced flag.
 */
using Realms;

namespace QuabeRia.Apps.Common.Models
{
    public class NativeMapDatabaseObject : RealmObject
    {
        public string DeviceItemId { get; set; }

        public string ExchangeItemId { get; set; }

        public string FolderEntryId { get; set; }

        public string DeviceFolderId { get; set; }

        public long Type { get; set; }

        public long Action { get; set; }

        public bool IsUnsynced { get; set; }
    }
}

/*
 * Realm-persisted contact record pairing a name with an email address.
 */
using Realms;

namespace QuabeRia.Apps.Common.Models
{
    public class MailContactDatabaseObject : RealmObject
    {
        public string Name { get; set; }

        public string Email { get; set; }
    }
}

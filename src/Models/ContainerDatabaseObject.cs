/*
 * Realm-persisted record holding a container's name, identifier and numeric type code.
 */
using Realms;

namespace QuabeRia.Apps.Common.Models
{
    public class ContainerDatabaseObject : RealmObject
    {
        public string Name { get; set; }

        public string Identifier { get; set; }

        public long Type { get; set; }
    }
}

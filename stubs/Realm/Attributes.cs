// Stand-in for the Realm package: attributes and the weaver's helper interface used by src.
using System;
using System.Collections.Generic;

namespace Realms
{
    /// <summary>Asks the linker to keep the target; AllMembers keeps every member of a type.</summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class PreserveAttribute : Attribute
    {
        public bool AllMembers;

        public bool Conditional;

        public PreserveAttribute()
        {
        }

        public PreserveAttribute(bool allMembers, bool conditional)
        {
            AllMembers = allMembers;
            Conditional = conditional;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PrimaryKeyAttribute : Attribute
    {
    }

    /// <summary>Names the IRealmObjectHelper that copies a woven object's fields into the Realm.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class WovenAttribute : Attribute
    {
        public WovenAttribute(Type helperType)
        {
            HelperType = helperType;
        }

        public Type HelperType { get; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class WovenPropertyAttribute : Attribute
    {
    }
}

namespace Realms.Weaving
{
    public interface IRealmObjectHelper
    {
        RealmObjectBase CreateInstance();

        void CopyToRealm(RealmObjectBase instance, bool update, bool skipDefaults);

        bool TryGetPrimaryKeyValue(RealmObject instance, out object value);
    }
}

namespace Realms.Schema
{
    public static class RealmSchema
    {
        private static readonly List<Type> _defaultTypes = new List<Type>();

        /// <summary>The types registered as the default schema.</summary>
        public static IReadOnlyList<Type> DefaultTypes
        {
            get { lock (_defaultTypes) return _defaultTypes.ToArray(); }
        }

        [Obsolete("Registration happens through the weaver's module initializer.")]
        public static void AddDefaultTypes(params Type[] types)
        {
            lock (_defaultTypes)
            {
                foreach (var type in types)
                {
                    if (!_defaultTypes.Contains(type))
                        _defaultTypes.Add(type);
                }
            }
        }
    }
}

// Stand-in for the Realm package: base classes of stored objects and the value type of their properties.
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Realms
{
    /// <summary>
    /// Woven properties of a managed object read and write a per-object value dictionary; other
    /// properties keep their own fields, since the object is stored by reference.
    /// </summary>
    public abstract class RealmObjectBase : INotifyPropertyChanged
    {
        private readonly Dictionary<string, RealmValue> _values = new Dictionary<string, RealmValue>();

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsManaged => Realm != null;

        public Realm Realm { get; private set; }

        internal void Attach(Realm realm) => Realm = realm;

        internal void Detach() => Realm = null;

        protected RealmValue GetValue(string propertyName)
        {
            lock (_values)
                return _values.TryGetValue(propertyName, out var value) ? value : default;
        }

        protected void SetValue(string propertyName, RealmValue value)
        {
            lock (_values)
                _values[propertyName] = value;
            RaisePropertyChanged(propertyName);
        }

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class RealmObject : RealmObjectBase
    {
    }

    /// <summary>One stored property value; the default holds nothing and reads as null or zero.</summary>
    public readonly struct RealmValue
    {
        private readonly object _value;

        private RealmValue(object value)
        {
            _value = value;
        }

        public override string ToString() => _value?.ToString() ?? "";

        public static implicit operator RealmValue(string value) => new RealmValue(value);
        public static implicit operator RealmValue(int value) => new RealmValue(value);
        public static implicit operator RealmValue(long value) => new RealmValue(value);
        public static implicit operator RealmValue(DateTimeOffset value) => new RealmValue(value);
        public static implicit operator RealmValue(RealmObjectBase value) => new RealmValue(value);

        public static explicit operator string(RealmValue value) => (string)value._value;
        public static explicit operator int(RealmValue value) => value._value == null ? 0 : Convert.ToInt32(value._value);
        public static explicit operator long(RealmValue value) => value._value == null ? 0L : Convert.ToInt64(value._value);
        public static explicit operator DateTimeOffset(RealmValue value) => value._value == null ? default : (DateTimeOffset)value._value;
        public static explicit operator RealmObjectBase(RealmValue value) => (RealmObjectBase)value._value;
    }
}

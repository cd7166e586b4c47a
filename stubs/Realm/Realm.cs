// Stand-in for the Realm package: an object store kept in memory, one per RealmConfiguration path.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Realms.Weaving;

namespace Realms
{
    public class RealmConfiguration
    {
        public RealmConfiguration(string path)
        {
            DatabasePath = path;
        }

        public string DatabasePath { get; }

        public ulong SchemaVersion { get; set; }
    }

    /// <summary>
    /// A handle on the store of one path. Objects are kept by reference, so property sets on a
    /// managed object are seen by later queries. Every access locks the store.
    /// </summary>
    public class Realm : IDisposable
    {
        private static readonly Dictionary<string, Dictionary<Type, List<RealmObjectBase>>> Stores = new Dictionary<string, Dictionary<Type, List<RealmObjectBase>>>();

        private Dictionary<Type, List<RealmObjectBase>> _store;

        private Realm(Dictionary<Type, List<RealmObjectBase>> store)
        {
            _store = store;
        }

        private Dictionary<Type, List<RealmObjectBase>> Store => _store ?? throw new ObjectDisposedException(nameof(Realm));

        public static Realm GetInstance(RealmConfiguration config)
        {
            lock (Stores)
            {
                if (!Stores.TryGetValue(config.DatabasePath, out var store))
                    Stores[config.DatabasePath] = store = new Dictionary<Type, List<RealmObjectBase>>();
                return new Realm(store);
            }
        }

        public static bool DeleteRealm(RealmConfiguration config)
        {
            lock (Stores)
                return Stores.Remove(config.DatabasePath);
        }

        private List<RealmObjectBase> ListOf(Type type)
        {
            if (!Store.TryGetValue(type, out var list))
                Store[type] = list = new List<RealmObjectBase>();
            return list;
        }

        private static PropertyInfo PrimaryKeyOf(Type type) =>
            type.GetProperties().FirstOrDefault(p => p.GetCustomAttribute<PrimaryKeyAttribute>() != null);

        /// <summary>A snapshot of the managed objects of type T.</summary>
        public IQueryable<T> All<T>() where T : RealmObjectBase
        {
            lock (Store)
                return ListOf(typeof(T)).Cast<T>().ToList().AsQueryable();
        }

        public T Find<T>(string primaryKey) where T : RealmObjectBase
        {
            var key = PrimaryKeyOf(typeof(T)) ?? throw new InvalidOperationException(typeof(T).Name + " has no primary key.");
            lock (Store)
                return ListOf(typeof(T)).Cast<T>().FirstOrDefault(o => Equals(key.GetValue(o), primaryKey));
        }

        /// <summary>
        /// Stores the object and makes it managed. An object with the same primary key is
        /// replaced when update is set, and is an error otherwise.
        /// </summary>
        public T Add<T>(T obj, bool update = false) where T : RealmObjectBase
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));
            lock (Store)
            {
                if (obj.IsManaged)
                {
                    if (obj.Realm._store != Store) throw new InvalidOperationException("The object is managed by another Realm.");
                    return obj;
                }
                var type = obj.GetType();
                var list = ListOf(type);
                var key = PrimaryKeyOf(type);
                if (key != null)
                {
                    var value = key.GetValue(obj);
                    var index = list.FindIndex(o => Equals(key.GetValue(o), value));
                    if (index >= 0)
                    {
                        if (!update) throw new InvalidOperationException($"{type.Name} with primary key '{value}' already exists.");
                        list[index].Detach();
                        list.RemoveAt(index);
                    }
                }
                obj.Attach(this);
                list.Add(obj);
                var woven = type.GetCustomAttribute<WovenAttribute>();
                if (woven != null)
                    ((IRealmObjectHelper)Activator.CreateInstance(woven.HelperType, true)).CopyToRealm(obj, update, false);
                return obj;
            }
        }

        public void Remove(RealmObjectBase obj)
        {
            lock (Store)
            {
                if (ListOf(obj.GetType()).Remove(obj))
                    obj.Detach();
            }
        }

        public void RemoveAll<T>() where T : RealmObjectBase
        {
            lock (Store)
            {
                var list = ListOf(typeof(T));
                list.ForEach(o => o.Detach());
                list.Clear();
            }
        }

        /// <summary>Runs the action while holding the store, so writes do not interleave.</summary>
        public void Write(Action action)
        {
            lock (Store)
                action();
        }

        /// <summary>Runs the action on a worker thread with a Realm of its own.</summary>
        public Task WriteAsync(Action<Realm> action)
        {
            var store = Store;
            return Task.Run(() =>
            {
                using (var realm = new Realm(store))
                    realm.Write(() => action(realm));
            });
        }

        public void Dispose()
        {
            _store = null;
        }
    }
}

// Stand-in for the Plugin.SecureStorage package: a key-value store kept in memory.
using System.Collections.Generic;

namespace Plugin.SecureStorage
{
    public interface ISecureStorage
    {
        string GetValue(string key, string defaultValue = null);

        bool SetValue(string key, string value);

        bool DeleteKey(string key);
    }

    public static class CrossSecureStorage
    {
        public static ISecureStorage Current { get; } = new MemorySecureStorage();

        private sealed class MemorySecureStorage : ISecureStorage
        {
            /// <summary>
            /// Values last only as long as the process, unlike the plugin, which keeps them in the
            /// platform keychain or keystore across runs.
            /// </summary>
            private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

            public string GetValue(string key, string defaultValue = null)
            {
                lock (_values)
                    return _values.TryGetValue(key, out var value) ? value : defaultValue;
            }

            public bool SetValue(string key, string value)
            {
                lock (_values)
                    _values[key] = value;
                return true;
            }

            public bool DeleteKey(string key)
            {
                lock (_values)
                    return _values.Remove(key);
            }
        }
    }
}

// Stand-in for Xamarin.Essentials: Preferences kept in a file of the phone's data folder
// (PHONE_DATA) or in memory, and a clipboard in memory.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    /// <summary>
    /// Values are kept in a tab-separated file under PHONE_DATA, or only in memory when it is
    /// unset, unlike Xamarin.Essentials, which stores them in the platform's settings store
    /// (SharedPreferences on Android, NSUserDefaults on iOS).
    /// </summary>
    public static class Preferences
    {
        private static readonly object Lock = new object();
        private static Dictionary<string, string> _values;

        private static string FilePath
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("PHONE_DATA");
                return string.IsNullOrEmpty(folder) ? null : Path.Combine(folder, "essentials-preferences.txt");
            }
        }

        /// <summary>A null key is one shared key, as the app uses before a user is known.</summary>
        public static int Get(string key, int defaultValue)
        {
            lock (Lock)
            {
                return Values().TryGetValue(key ?? "", out string value) && int.TryParse(value, out int number) ? number : defaultValue;
            }
        }

        public static void Set(string key, int value)
        {
            lock (Lock)
            {
                Values()[key ?? ""] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (FilePath != null)
                {
                    File.WriteAllLines(FilePath, _values.Select(p => p.Key + "\t" + p.Value));
                }
            }
        }

        private static Dictionary<string, string> Values()
        {
            if (_values == null)
            {
                _values = new Dictionary<string, string>();
                if (FilePath != null && File.Exists(FilePath))
                {
                    foreach (string[] pair in File.ReadAllLines(FilePath).Select(l => l.Split(new[] { '\t' }, 2)).Where(p => p.Length == 2))
                    {
                        _values[pair[0]] = pair[1];
                    }
                }
            }
            return _values;
        }
    }

    public static class Clipboard
    {
        private static string _text;

        /// <summary>Raised after SetTextAsync; the phone prints the text.</summary>
        public static event EventHandler<EventArgs> ClipboardContentChanged;

        public static Task SetTextAsync(string text)
        {
            _text = text;
            ClipboardContentChanged?.Invoke(null, EventArgs.Empty);
            return Task.CompletedTask;
        }

        public static Task<string> GetTextAsync() => Task.FromResult(_text);
    }
}

// Stand-in for the phone's platform services: storage, files, device facts, HTTP, log,
// analytics, push, share sheet, browser and picture picker, done on this machine.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.ViewModel.Soltenor;
using Xamarin.Forms;

namespace QuabeRia.Phone
{
    /// <summary>Key-value storage kept in a JSON file of the data folder.</summary>
    public class LocalStorageService : ILocalStorageService
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _values;

        public LocalStorageService(string dataFolder)
        {
            _path = Path.Combine(dataFolder, "preferences.json");
            _values = File.Exists(_path)
                ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(_path))
                : new Dictionary<string, string>();
        }

        public string GetValue(string key)
        {
            lock (_values)
            {
                return _values.TryGetValue(key, out var value) ? value : null;
            }
        }

        public bool GetBool(string key) => GetValue(key) == "True";

        public void SetValue(string key, object value)
        {
            lock (_values)
            {
                if (value == null)
                    _values.Remove(key);
                else
                    _values[key] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                File.WriteAllText(_path, JsonConvert.SerializeObject(_values, Formatting.Indented));
            }
        }

        public void SetBool(string key, bool value) => SetValue(key, value);
    }

    /// <summary>The app's files, under the data folder.</summary>
    public class FileStorageService : IFileStorageService
    {
        private static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.All,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
            // As the binary formatter: a [Serializable] type keeps its fields, [NonSerialized] ones
            // left out, and no property setter runs on reading.
            ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver { IgnoreSerializableAttribute = false }
        };

        private readonly string _root;

        public FileStorageService(string dataFolder)
        {
            _root = Path.Combine(dataFolder, "files");
            Directory.CreateDirectory(_root);
        }

        public string GetFolderStorage() => _root;

        public bool IsFileExists(string pathFile) => File.Exists(pathFile);

        public bool SaveFile(Stream inputStream, string fileName)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            using (var file = File.Create(fileName))
            {
                inputStream.CopyTo(file);
            }
            return true;
        }

        public bool DeleteFile(string fileName)
        {
            if (!File.Exists(fileName))
                return false;
            File.Delete(fileName);
            return true;
        }

        public byte[] ReadFile(string filePath) => File.Exists(filePath) ? File.ReadAllBytes(filePath) : null;

        public bool IsDirectoryExists(string dirPath) => Directory.Exists(dirPath);

        public bool DeleteFolder(string folderPath)
        {
            if (!Directory.Exists(folderPath))
                return false;
            Directory.Delete(folderPath, true);
            return true;
        }

        public long GetFolderSize(string folderPath) => Directory.Exists(folderPath)
            ? new DirectoryInfo(folderPath).EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length)
            : 0;

        // The phone's runtime has no binary formatter: objects are kept as JSON with their types.
        public byte[] SerializeToBytes(object obj) =>
            System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(obj, SerializerSettings));

        public object DeserializeToBytes(byte[] arBytes) =>
            JsonConvert.DeserializeObject(System.Text.Encoding.UTF8.GetString(arBytes), SerializerSettings);

        public string CreateFolderWithNameIfNeeded(string name)
        {
            string path = Path.Combine(_root, name);
            Directory.CreateDirectory(path);
            return path;
        }

        public void WriteToFile(string path, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
        }

        public string ReadFromFile(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

        // The phone ships no bundle resources: an asset is an empty placeholder file.
        public Stream GetAssetStream(string name, string extension) => new MemoryStream();

        public string PathForLocalResource(string name, string extension)
        {
            string path = Path.Combine(_root, "bundle", name + "." + extension);
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, new byte[0]);
            }
            return path;
        }
    }

    public class DeviceHardwareService : IDeviceHardwareService
    {
        public event Action<string> OnComlite;

        /// <summary>
        /// In this stub, opening a URI only prints it to the screen; no app or browser is launched.
        /// </summary>
        public void Open(string uri) => Screen.Print("Opened " + uri);

        public string GetDeviceModel() => "Phone stand-in";

        /// <summary>
        /// In this stub, the value is the version string of the machine running it, from
        /// Environment.OSVersion, not the version of a phone's OS.
        /// </summary>
        public string GetOsVersion() => Environment.OSVersion.VersionString;

        /// <summary>
        /// The body is empty in this stub, so calling it has no effect.
        /// </summary>
        public void HideKeyboard()
        {
        }

        public string GetLocalTimeZone() => TimeZoneInfo.Local.Id;

        /// <summary>
        /// In this stub, the app version and build version are fixed strings, whatever build is
        /// running.
        /// </summary>
        public string GetAppVersion() => "1.6.0";

        public string GetBuildVersion() => "1";

        /// <summary>
        /// In this stub, the id is the machine name with a prefix, so two runs on the same machine
        /// give the same id.
        /// </summary>
        public string GetDeviceId() => "phone-" + Environment.MachineName;

        public string GetDeviceName() => Environment.MachineName;
    }

    /// <summary>A new HttpClient on every call (the app disposes it), decompressing gzip.</summary>
    public class HttpServiceBuilder : IHTTPServiceBuilder
    {
        public HttpClient Build() => new HttpClient(new HttpClientHandler
        {
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        });

        public IWebProxy BuildWebProxy() => null;
    }

    public class LogService : ILogService
    {
        public void Error(Exception ex, bool isCrash = false) =>
            Console.Error.WriteLine((isCrash ? "[crash] " : "[error] ") + ex);

        public void Error(string error) => Console.Error.WriteLine("[error] " + error);

        public void Debug(string tag, string message) => Console.Error.WriteLine("[" + tag + "] " + message);

        public void Debug(string tag, string format, params object[] args) => Debug(tag, string.Format(format, args));
    }

    public class MobileAnalytics : IMobileAnalytics
    {
        public void Trace(string eventName, IDictionary<string, string> parameters) =>
            Console.Error.WriteLine("[analytics] " + eventName + " " +
                string.Join(", ", (parameters ?? new Dictionary<string, string>()).Select(p => p.Key + "=" + p.Value)));
    }

    public class SettingsHelper : ISettingsHelper
    {
        public void OpenAppSettings() => Screen.Print("Opened the phone's settings of the app");
    }

    /// <summary>Push registration: the phone's push token is made up on registration.</summary>
    public class PushRegistrator : IPushRegistrator
    {
        public event OnRemotePushTokenReceived OnTokenReceived;

        public string Token { get; private set; }

        public Task<bool> RegisterForRemoteNotifications()
        {
            Token = Token ?? "phone-push-" + Guid.NewGuid().ToString("N");
            OnTokenReceived?.Invoke(Token);
            return Task.FromResult(true);
        }

        public void UnregisterFromRemoteNotifications() => Token = null;

        /// <summary>The app's process ends: its handlers go; the token stays with the phone.</summary>
        public void DropHandlers() => OnTokenReceived = null;
    }

    public class BackgroundExecutor : IBackgroundExecutor
    {
        /// <summary>
        /// In this stub, the task always gets CancellationToken.None, so the work it runs is never
        /// told to stop.
        /// </summary>
        public Task PerformTask(TaskClosure taskClosure) => Task.Run(() => taskClosure(CancellationToken.None));
    }

    /// <summary>Reads an image file the user names with the "pick" command.</summary>
    public class PicturePickerService : IPicturePickerService
    {
        public static Func<Task<string>> AskForFile = () => Screen.Ask("Picture picker: path of an image file");

        private readonly IFileStorageService _files;

        public PicturePickerService(IFileStorageService files)
        {
            _files = files;
        }

        public async Task<string> ChooseImage(string newFileName)
        {
            string source = await AskForFile();
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
                return null;
            string target = Path.Combine(_files.GetFolderStorage(), "picked",
                (string.IsNullOrEmpty(newFileName) ? Guid.NewGuid().ToString("N") : newFileName) + Path.GetExtension(source));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(source, target, true);
            return target;
        }

        public async void ChooseImage(string fileName, Action<string> actionChoosed)
        {
            string path = await ChooseImage((string)null);
            if (path != null)
                MainLoop.Post(() => actionChoosed(path));
        }
    }

    /// <summary>The share sheet prints the file; the browser follows redirects to the callback.</summary>
    public class ShareService : IShareService
    {
        public event ErrorOccured OnErrorOccured;

        public Task ShareFile(string path, ContentView view)
        {
            Screen.Print("Shared file " + path + " (" + (File.Exists(path) ? new FileInfo(path).Length : 0) + " bytes)");
            return Task.CompletedTask;
        }

        public async Task<AuthorizationResult> Browser(object parent, string authorizationUri, string redirectUri, CancellationToken cancellationToken)
        {
            string uri = await PhoneBrowser.FollowToCallback(authorizationUri, redirectUri, cancellationToken);
            return uri == null
                ? new AuthorizationResult { Status = AuthorizationStatus.UserCancel }
                : AuthorizationResult.FromUri(uri);
        }
    }

    /// <summary>The phone's browser: loads a page and follows redirects until the app's callback.</summary>
    public static class PhoneBrowser
    {
        /// <summary>Returns the callback URI reached, or null when the user cancels.</summary>
        public static async Task<string> FollowToCallback(string uri, string redirectUri, CancellationToken cancellationToken)
        {
            var choice = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            MainLoop.Post(() => Screen.ShowDialog("Browser: " + new Uri(uri).GetLeftPart(UriPartial.Path),
                new List<string> { "Continue", "Cancel" }, choice.SetResult));
            if (await choice.Task != "Continue")
                return null;
            using (var client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }))
            {
                for (int hop = 0; hop < 10; hop++)
                {
                    Uri current = new Uri(uri), callback = new Uri(redirectUri);
                    if (current.Scheme == callback.Scheme && current.Host == callback.Host)
                        return uri;
                    using (var response = await client.GetAsync(uri, cancellationToken))
                    {
                        if (response.Headers.Location == null)
                        {
                            Screen.Print("Browser: the page did not return to the app (" + (int)response.StatusCode + ")");
                            return null;
                        }
                        uri = response.Headers.Location.IsAbsoluteUri
                            ? response.Headers.Location.OriginalString
                            : new Uri(new Uri(uri), response.Headers.Location).ToString();
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// The user goes through the page a WebView shows (tap on it): the browser follows it to the
        /// redirect_uri its URL names, and the WebView raises Navigating with the URL reached.
        /// </summary>
        public static async void FollowWebView(WebView web)
        {
            string url = ((UrlWebViewSource)web.Source).Url;
            var redirect = System.Text.RegularExpressions.Regex.Match(url, "[?&]redirect_uri=([^&]*)");
            string reached = await FollowToCallback(url, Uri.UnescapeDataString(redirect.Groups[1].Value), CancellationToken.None);
            if (reached != null)
                MainLoop.Post(() => web.SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, new UrlWebViewSource { Url = reached }, reached)));
        }
    }

    /// <summary>The system browser that MSAL opens for an interactive sign-in.</summary>
    public class PhoneWebUi : Microsoft.Identity.Client.Extensibility.ICustomWebUi
    {
        public async Task<Uri> AcquireAuthorizationCodeAsync(Uri authorizationUri, Uri redirectUri, CancellationToken cancellationToken)
        {
            string uri = await PhoneBrowser.FollowToCallback(authorizationUri.ToString(), redirectUri.ToString(), cancellationToken);
            if (uri == null)
                throw new Microsoft.Identity.Client.MsalClientException("authentication_canceled", "The user closed the browser.");
            return new Uri(uri);
        }
    }

    /// <summary>Time zones from this machine's TimeZoneInfo.</summary>
    public class UtilsPlatformService : IUtilsPlatformService
    {
        public bool TryParse(string value, out double valOut, string culture = "en-US") =>
            double.TryParse(value, System.Globalization.NumberStyles.Any, new System.Globalization.CultureInfo(culture), out valOut);

        public void ConsoleWriteLine(string error) => Console.Error.WriteLine(error);

        public TimeZoneInfo GetTimeZoneInfoById(string id)
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException)
            {
                return TimeZoneInfo.Local;
            }
        }

        public TimeZoneInfo GetTimeZoneInfo(string timeZoneValue) => GetTimeZoneInfoById(timeZoneValue);

        public DateTime ConvertTimeFromUtc(DateTime dateTime, TimeZoneInfo timeZone) =>
            TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc), timeZone);

        public DateTime ConvertTimeToUtc(DateTime dateTime, TimeZoneInfo timeZone) =>
            TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified), timeZone);

        public bool TimeZoneInfoEquals(TimeZoneInfo a, TimeZoneInfo b) => a != null && b != null && a.Id == b.Id;

        public TimeZoneInfo[] GetAllTimeZones() => TimeZoneInfo.GetSystemTimeZones().ToArray();

        public string GetTimeZoneName() => Environment.GetEnvironmentVariable("PHONE_TIMEZONE") ?? TimeZoneInfo.Local.Id;
    }
}

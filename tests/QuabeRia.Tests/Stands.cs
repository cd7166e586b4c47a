/*
 * Starts the two helper processes each test talks to and reads their output. ServerProcess runs
 * the server assembly on a port it picks and learns its URL from the LISTENING line. It also
 * writes a CA bundle that adds the server's certificate and exposes an HttpClient for admin
 * routes. PhoneProcess runs the app with environment variables pointing at that server and a data
 * folder, collects stdout and stderr on background handlers, and turns commands on stdin into
 * waits on printed screens. Paths locates both built assemblies from the solution root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;

namespace QuabeRia.Tests
{
    /// <summary>The server stand-in, started on a free loopback port for one test.</summary>
    public sealed class ServerProcess : IDisposable
    {
        private readonly Process _process;

        public string Folder { get; }
        public string Url { get; }
        public string CaBundle { get; }
        public HttpClient Http { get; }

        public ServerProcess()
        {
            // Each server gets a fresh temp folder. The phone's default data folder is placed
            // there too.
            Folder = Directory.CreateTempSubdirectory("quaberia-test-").FullName;
            // Port 0 lets the server pick a free port. Its certificate is written to server.pem in
            // that folder.
            _process = Start(Paths.Dll("Server", "QuabeRia.Stubs.Server"), "--port 0 --cert-file " + Path.Combine(Folder, "server.pem"), new Dictionary<string, string>());
            string line;
            // Skips startup lines until one starts with LISTENING. A null line means stdout closed
            // before that, which is reported with the error stream.
            while ((line = _process.StandardOutput.ReadLine()) != null && !line.StartsWith("LISTENING "))
            {
            }
            if (line == null)
                throw new InvalidOperationException("The server did not start: " + _process.StandardError.ReadToEnd());
            // Whatever follows the LISTENING prefix, trimmed, becomes the base URL for the phone
            // and the admin client.
            Url = line.Substring("LISTENING ".Length).Trim();
            // Drains both streams in the background so the server never blocks on a full pipe. The
            // tasks are not awaited.
            _process.StandardOutput.ReadToEndAsync();
            _process.StandardError.ReadToEndAsync();
            CaBundle = Path.Combine(Folder, "ca-bundle.pem");
            // Appends the server's certificate to the system CA file. The phone receives this
            // bundle through SSL_CERT_FILE.
            File.WriteAllText(CaBundle, File.ReadAllText("/etc/ssl/certs/ca-certificates.crt") + File.ReadAllText(Path.Combine(Folder, "server.pem")));
            // This client accepts every server certificate, and its BaseAddress lets tests use
            // relative admin routes.
            Http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
            {
                BaseAddress = new Uri(Url)
            };
        }

        /// <summary>Reads an admin route until it shows what is awaited.</summary>
        public string Poll(string route, Func<string, bool> done, int seconds = 30)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            string text;
            // Reads first and checks the deadline only after a miss, so at least one read always
            // happens and a timeout reports the last text. Reads repeat every 200 ms.
            while (!done(text = Http.GetStringAsync("admin/" + route).Result))
            {
                if (DateTime.UtcNow > until)
                    throw new TimeoutException("admin/" + route + " never showed it:\n" + text);
                Thread.Sleep(200);
            }
            return text;
        }

        public static Process Start(string dll, string arguments, IDictionary<string, string> environment)
        {
            // The dll path is quoted so paths with spaces survive. Redirecting all three streams
            // requires UseShellExecute to be false.
            var info = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + arguments)
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            foreach (var pair in environment)
                info.Environment[pair.Key] = pair.Value;
            return Process.Start(info);
        }

        public void Dispose()
        {
            Http.Dispose();
            // Kill(true) also ends child processes. An InvalidOperationException from Kill is
            // swallowed so the handle is still released.
            try { _process.Kill(true); } catch (InvalidOperationException) { }
            _process.Dispose();
        }
    }

    /// <summary>The phone stand-in running the app against a server; reads what it shows.</summary>
    public sealed class PhoneProcess : IDisposable
    {
        private readonly Process _process;
        /// <summary>
        /// Everything the app printed, appended by the output handler and read under the same lock.
        /// </summary>
        private readonly StringBuilder _output = new StringBuilder();
        private readonly StringBuilder _errors = new StringBuilder();
        /// <summary>
        /// Length of _output when the last command was sent; WaitFor's line search starts here.
        /// </summary>
        private int _mark;

        public string DataFolder { get; }

        public PhoneProcess(ServerProcess server, string platform = "iOS", string dataFolder = null)
            : this(server, new Dictionary<string, string>(), platform, dataFolder)
        {
        }

        /// <summary>A phone with extra settings, e.g. PHONE_CONTACTS_PERMISSION=denied.</summary>
        public PhoneProcess(ServerProcess server, IDictionary<string, string> settings, string platform = "iOS", string dataFolder = null)
        {
            // The default data folder is per platform inside the server's folder, so an iOS phone
            // and an Android phone of one server keep separate preferences.
            DataFolder = dataFolder ?? Path.Combine(server.Folder, "phone-" + platform);
            // Copies the extra settings, then sets the host, certificate, data and platform
            // variables, which override same-named keys from settings.
            _process = ServerProcess.Start(Paths.Dll("Phone", "Phone"), "", new Dictionary<string, string>(settings)
            {
                ["QUABERIA_API_HOST"] = server.Url,
                ["QUABERIA_SIGNIN_HOST"] = server.Url,
                ["SSL_CERT_FILE"] = server.CaBundle,
                ["PHONE_DATA"] = DataFolder,
                ["PHONE_PLATFORM"] = platform
            });
            // Handlers run on background threads. Locking each buffer keeps appends consistent
            // with the reads in Output, Errors and WaitFor.
            _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _process.ErrorDataReceived += (_, e) => { lock (_errors) _errors.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
        }

        /// <summary>The last whole screen printed.</summary>
        public string Screen
        {
            get
            {
                string text = Output;
                // Takes the last END marker and the SCREEN marker before it, so a screen still
                // being printed is ignored. The result starts at SCREEN and stops before END, and
                // is empty until a first full screen is printed.
                int end = text.LastIndexOf("=== END ===", StringComparison.Ordinal);
                if (end < 0)
                    return "";
                int start = text.LastIndexOf("=== SCREEN ===", end, StringComparison.Ordinal);
                return text.Substring(start, end - start);
            }
        }

        public string Output
        {
            get { lock (_output) return _output.ToString(); }
        }

        /// <summary>What the phone wrote to its error stream (logs, analytics, native sync results).</summary>
        public string Errors
        {
            get { lock (_errors) return _errors.ToString(); }
        }

        public void Send(string command)
        {
            // Records the output length before writing the command, so WaitFor's line search
            // covers only what was printed afterwards. Taking it under the lock orders it against
            // concurrent appends.
            lock (_output) _mark = _output.Length;
            _process.StandardInput.WriteLine(command);
            _process.StandardInput.Flush();
        }

        /// <summary>Waits until the screen shows the text, or a line printed since the last command does.</summary>
        public string WaitFor(string text, int seconds = 30)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                string screen = Screen;
                // The latest screen is checked first. The line search then catches matching text
                // printed since the last command that is outside that screen. Both paths return
                // the current screen.
                if (screen.Contains(text, StringComparison.Ordinal))
                    return screen;
                lock (_output)
                {
                    if (_output.ToString(_mark, _output.Length - _mark).Contains(text, StringComparison.Ordinal))
                        return Screen;
                }
                Thread.Sleep(50);
            }
            string errors;
            lock (_errors) errors = _errors.ToString();
            // On timeout, the message holds the last screen and the last 40 lines of the error
            // stream.
            throw new TimeoutException("The phone never showed \"" + text + "\". Last screen:\n" + Screen + "\nErrors:\n" + string.Join("\n", errors.Split('\n').TakeLast(40)));
        }

        /// <summary>Signs in with Microsoft from the sign-in page, through the phone's browser.</summary>
        public string SignIn()
        {
            WaitFor("(SignInPage)");
            Send("tap Sign In");
            WaitFor("Dialog: Browser:");
            Send("answer Continue");
            return WaitFor("Page: All Public Folders");
        }

        /// <summary>Taps a folder row until its page opens: the list takes taps only once it is idle.</summary>
        public string OpenFolder(string name, string page = null)
        {
            page = page ?? "Page: " + name;
            // Taps up to 15 times, giving each tap 2 seconds and returning as soon as the page
            // appears, because a tap before the list is idle is lost. If the page is already
            // shown, the loop is skipped and the final wait returns at once.
            for (int i = 0; i < 15 && !Screen.Contains(page); i++)
            {
                Send("tap " + name);
                try
                {
                    return WaitFor(page, 2);
                }
                catch (TimeoutException)
                {
                }
            }
            return WaitFor(page);
        }

        public void Dispose()
        {
            try
            {
                // Asks the app to quit and kills it with its children after 3 seconds. Any
                // exception here is ignored so the process handle is still released.
                _process.StandardInput.WriteLine("quit");
                if (!_process.WaitForExit(3000))
                    _process.Kill(true);
            }
            catch (Exception)
            {
            }
            _process.Dispose();
        }
    }

    public static class Paths
    {
        public static string Root
        {
            get
            {
                string folder = AppContext.BaseDirectory;
                // Walks up from the test binary folder until the folder holding QuabeRia.sln is
                // found.
                while (!File.Exists(Path.Combine(folder, "QuabeRia.sln")))
                    folder = Path.GetDirectoryName(folder);
                return folder;
            }
        }

        public static string Dll(string project, string assembly)
        {
            // Follows the test build's configuration: a `/Release/` segment in the test binary
            // path picks Release, otherwise Debug. The path is then built under the root's stubs
            // folder.
            string configuration = AppContext.BaseDirectory.Contains("/Release/") ? "Release" : "Debug";
            return Path.Combine(Root, "stubs", project, "bin", configuration, "net10.0", assembly + ".dll");
        }
    }
}

/*
 * Tests crash reporting, push-token registration and push handling, and sleep and resume against a
 * server process and a phone process. Two further tests call the push handler and the logger in
 * process. Count counts literal occurrences of a text, with Regex.Escape keeping characters such
 * as brackets from acting as pattern syntax. The tests apply it to the server state and to the
 * phone's error output. Fail makes the server answer one path with a given status, and the tests
 * pass 0 to let that path succeed again.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Http;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Services;
using Xunit;

namespace QuabeRia.Tests
{
    /// <summary>Error reports, push, sleep and resume (issue 11).</summary>
    public class LifecycleTests
    {
        private static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        private static void Fail(ServerProcess server, string path, int status) =>
            server.Http.PostAsync("admin/fail?path=" + path + "&status=" + status, null).Result.EnsureSuccessStatusCode();

        [Fact]
        public void ACrashIsStoredAndSentAtTheNextStartEvenAfterAFailedSend()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();

            // The first crash's report fails with 500. The report must be kept and sent later, so
            // after the fault is cleared and a second crash occurs, the state must hold two crash
            // entries.
            Fail(server, "SendError", 500);
            phone.Send("crash");
            phone.WaitFor("The app crashed");
            // The failed send is awaited at the server before the fault is cleared, so the first
            // report surely failed.
            server.Poll("requests", r => r.Contains("POST me/SendError"));
            Fail(server, "SendError", 0);
            phone.Send("crash");

            // Poll hands back the state text once it holds exactly two crash entries.
            string state = server.Poll("state", s => Count(s, "MobileApp: Crash error") == 2);
            Assert.Contains("InvalidOperationException: The app crashed", state);
        }

        [Fact]
        public void ThePushTokenIsRegisteredAndANativeSyncPushOpensNativeSyncAndSyncs()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();

            // The server must store a push token that starts with phone-push-.
            server.Poll("state", s => s.Contains("\"PushTokens\":[\"phone-push-"));
            // Waits for the first native sync in the phone's error output and records the count,
            // so the push's own sync shows up as a higher count.
            SpinWait.SpinUntil(() => phone.Errors.Contains("[native sync]"), 30000);
            int syncs = Count(phone.Errors, "[native sync]");
            phone.Send("push ShowNativeSync");

            phone.WaitFor("Page: Native Sync");
            Assert.True(SpinWait.SpinUntil(() => Count(phone.Errors, "[native sync]") > syncs, 30000));
        }

        [Fact]
        public void ResumingRefreshesTheUserAndTheCurrentPage()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();
            SpinWait.SpinUntil(() => phone.Errors.Contains("[native sync]"), 30000);
            // Reads the server's request log as a JSON array of "METHOD path" strings. The length
            // taken before resume lets the check look only at later requests.
            string[] Requests() => JsonSerializer.Deserialize<string[]>(server.Http.GetStringAsync("admin/requests").Result);

            phone.Send("sleep");
            // The company changes on the server while the phone sleeps, so the stored preferences
            // can show the new value only after the resume's user refresh.
            server.Http.PostAsync("admin/user", new StringContent("{\"Company\":\"Resumed Ltd\"}", Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            int before = Requests().Length;
            phone.Send("resume");

            // The push token again, the user refresh and the native sync's user read, the page's folders.
            Assert.True(SpinWait.SpinUntil(() => Requests()[before..] is var r && r.Contains("POST me/pushToken")
                && r.Count(x => x == "GET me") >= 2 && r.Contains("GET getsubfolders/"), 30000));
            // preferences.json in the phone's data folder must hold the new company within 10
            // seconds.
            Assert.True(SpinWait.SpinUntil(() => File.ReadAllText(Path.Combine(phone.DataFolder, "preferences.json")).Contains("Resumed Ltd"), 10000));
        }

        [Fact]
        public void OnlyNamedNativeSyncPushesAreKept()
        {
            // Counts raises of the shared handler's native sync event. The handler is removed in
            // finally, so the shared instance keeps no test handler.
            int raised = 0;
            Action<System.Collections.Generic.Dictionary<string, object>> count = _ => raised++;
            PushHandler.Shared.OnNativeSyncPushReceived += count;
            try
            {
                // Other push names raise nothing, while the lowercase shownativesync raises once,
                // so that name is matched regardless of case.
                PushHandler.Shared.DidReceiveNotification("NewMail", null);
                PushHandler.Shared.DidReceiveNotification("None", null);
                Assert.Equal(0, raised);
                PushHandler.Shared.DidReceiveNotification("shownativesync", null);
                Assert.Equal(1, raised);
            }
            finally
            {
                PushHandler.Shared.OnNativeSyncPushReceived -= count;
            }
        }

        [Fact]
        public void RoutineErrorsAreNeitherReportedNorLogged()
        {
            // Error reporting is not started here, so a report or log would throw.
            Log.Error(new TaskCanceledException());
            // A cancellation, a 401, a connection failure wrapped in an HTTP error, and null must
            // each pass without throwing.
            Log.Error(new HttpUnauthorizedException(401, "Unauthorized"));
            Log.Error(new HttpRequestException("down", new WebException("down", WebExceptionStatus.ConnectFailure)));
            Log.Error((Exception)null);
        }
    }
}

/*
 * End-to-end tests for public folders that start a server process and a phone process for each
 * test, sign in, then drive the phone with text commands and read its printed screen. They cover
 * the root folder list, the folder menu, choosing a sync source, the sync-now flow and the info
 * panel. Steps chain on WaitFor, which blocks until a text shows and hands back the screen text,
 * so asserts on its result check the screen at that moment. The server is set up and inspected
 * through its admin HTTP routes and through Poll, which waits for a condition on the server's
 * state or request log. TapRow and WaitUntil add the pause a row needs before a tap and a
 * time-limited poll of a condition.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace QuabeRia.Tests
{
    /// <summary>Public folders, sync source and server sync (issue 5).</summary>
    public class FolderTests
    {
        /// <summary>A folder row takes a tap only 500 ms after the list's last tap or creation.</summary>
        private static void TapRow(PhoneProcess phone, string name)
        {
            // Waiting for the row and then sleeping 600 ms clears the 500 ms window counted from
            // the list's creation or last tap; a tap sent sooner falls inside that window.
            phone.WaitFor(name);
            Thread.Sleep(600);
            phone.Send("tap " + name);
        }

        /// <summary>
        /// Checks done every 100 ms until it returns true or the time runs out. It returns nothing
        /// on timeout, so the caller must assert after it, as the sync-source test does.
        /// </summary>
        private static void WaitUntil(Func<bool> done, int seconds = 10)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            // done is checked before the clock, so a condition that already holds returns at once
            // without sleeping.
            while (!done() && DateTime.UtcNow < until)
                Thread.Sleep(100);
        }

        /// <summary>The info panel's more button, the only tappable that shows no text.</summary>
        private static void OpenMoreMenu(PhoneProcess phone)
        {
            phone.Send("tap (tap)");
            // Waiting for the Actions dialog gives the caller's following answer command a dialog
            // to act on.
            phone.WaitFor("Dialog: Actions");
        }

        [Fact]
        public void TheRootListsEveryPublicFolderAndATapOpensItByItsType()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();

            // Projects is waited for as the sign that the list is drawn, and the same screen is
            // then checked for the other three root folders.
            string root = phone.WaitFor("Projects");
            foreach (string name in new[] { "Company Contacts", "Team Calendar", "Support Inbox" })
                Assert.Contains(name, root);
            // Each folder type opens its own page: the contacts folder shows a contact, the
            // calendar a CalendarPage marker, and the mail folder a MailPage marker.
            TapRow(phone, "Company Contacts");
            phone.WaitFor("Anna Becker");
            phone.Send("back");
            TapRow(phone, "Team Calendar");
            phone.WaitFor("(CalendarPage)");
            phone.Send("back");
            // Waiting for the root page again before the next TapRow keeps the tap from landing on
            // the page that is closing.
            phone.WaitFor("Page: All Public Folders");
            TapRow(phone, "Support Inbox");
            phone.WaitFor("(MailPage)");
            phone.Send("back");
            phone.WaitFor("Page: All Public Folders");
            TapRow(phone, "Projects");

            // A folder that holds subfolders lists them, so the returned screen must show both of
            // its subfolder names.
            Assert.Contains("Suppliers", phone.WaitFor("Alpha Calendar"));
            // Opening that folder must ask the server for both its permissions and its subfolders.
            server.Poll("requests", r => r.Contains("GET publicFolders/PFProjects/getfolderpermissions") && r.Contains("GET getsubfolders/PFProjects"));
        }

        [Fact]
        public void TheFolderMenuShowsTheContentOrTheSubfolders()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();
            TapRow(phone, "Projects");
            phone.WaitFor("Alpha Calendar");
            TapRow(phone, "Suppliers");
            phone.WaitFor("Former Suppliers");

            // The menu switches the folder to its contact view. The toolbar's search item marks
            // that view as drawn, so the subfolder must be absent from that screen.
            OpenMoreMenu(phone);
            phone.Send("answer View Contacts");
            phone.WaitFor("Greta Hoffmann");
            string content = phone.WaitFor("(toolbar) searchItem");
            Assert.DoesNotContain("Former Suppliers", content);
            OpenMoreMenu(phone);
            // Switching back must list the subfolder again, with the contact gone.
            phone.Send("answer Subfolders");

            Assert.DoesNotContain("Greta Hoffmann", phone.WaitFor("Former Suppliers"));
        }

        [Fact]
        public void ASwipeMakesAFolderTheSyncSource()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();
            phone.WaitFor("Projects");
            // The swipe comes only after the startup refresh has ended with no busy marker and
            // shows Up to date, plus one second, so the refresh cannot redraw the list under it.
            phone.Send("refresh");
            WaitUntil(() => !phone.Screen.Contains("(busy)") && phone.Screen.Contains("Up to date"));
            Thread.Sleep(1000);

            // The swipe reveals the row's Sync action, printed after a bracket as "] Sync".
            phone.Send("swipe Team Calendar");
            phone.WaitFor("] Sync");
            phone.Send("tap Sync");

            // The server must store the calendar folder's entry id as the sync source before the
            // screen is checked.
            server.Poll("state", s => s.Contains("\"SourceBase64EntryId\":\"PFCalendar\""));
            // "Sync source" must sit on the line under the calendar row and not under the contacts
            // row; \s* allows any spacing around the line break.
            WaitUntil(() => Regex.IsMatch(phone.Screen, @"Team Calendar\s*\n\s*Sync source"));
            Assert.Matches(@"Team Calendar\s*\n\s*Sync source", phone.Screen);
            Assert.DoesNotMatch(@"Company Contacts\s*\n\s*Sync source", phone.Screen);
        }

        [Fact]
        public void SyncNowShowsTheLimitAlertAndPollsTheProgressUntilDone()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();
            phone.WaitFor("4 folders");
            // Tapping the Up to date status opens the profile panel that offers Sync now.
            phone.Send("tap Up to date");
            phone.WaitFor("Sync now");

            phone.Send("tap Sync now");
            // The limit alert must be answered before the server is checked.
            phone.WaitFor("exceeded the limit of free QuabeRia Users");
            phone.Send("answer OK");

            // Waits up to 70 seconds for the server to report the sync finished with a
            // synced-folder count, then checks that the phone polled progress with GET me/sync.
            server.Poll("state", s => s.Contains("\"SyncRunning\":false") && s.Contains("folder(s) synced"), 70);
            Assert.Contains("GET me/sync", server.Http.GetStringAsync("admin/requests").Result);
            // Either text shows that the phone displayed the sync's progress.
            Assert.Matches("Sync started|Syncing", phone.Screen);
        }

        [Fact]
        public void SwipingTheInfoPanelUpOpensTheProfileAndDownClosesIt()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();
            phone.WaitFor("4 folders");

            // Swiping up on the status opens the panel, and swiping down on its Sync now closes
            // it, so the folder count shows again without that button.
            phone.Send("swipe up Up to date");
            phone.WaitFor("Sync now");
            phone.Send("swipe down Sync now");

            Assert.DoesNotContain("Sync now", phone.WaitFor("4 folders"));
        }

        [Fact]
        public void ALockedOutUserSeesTheEnterpriseSubscriptionAndVisitOpensTheDashboard()
        {
            using var server = new ServerProcess();
            // The user is locked out on the server before the phone starts. The Android phone
            // signs in through a browser dialog rather than through SignIn.
            server.Http.PostAsync("admin/user", new StringContent("{\"IsLockedOut\":true}", Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            using var phone = new PhoneProcess(server, "Android");
            phone.WaitFor("(SignInPage)");
            phone.Send("tap Sign In");
            phone.WaitFor("Dialog: Browser:");
            phone.Send("answer Continue");
            phone.WaitFor("4 folders");
            phone.WaitFor("4 folders");
            phone.Send("tap Up to date");

            // The locked-out panel shows the subscription text along with a Visit button.
            Assert.Contains("Example Ltd has an Enterprise Subscription", phone.WaitFor("Visit"));
            phone.Send("tap Visit");
            // Visit must open the dashboard in the browser, and no sync may be posted to the
            // server.
            phone.WaitFor("Opened https://dashboard.syncservice.example");
            Assert.DoesNotContain("POST me/sync", server.Http.GetStringAsync("admin/requests").Result);
        }

        [Fact]
        public void TheInfoPanelShowsTheFolderCacheStatus()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();

            // The status line reads Up to date, with the cached count on the line below it. Inside
            // a subfolder that count covers the subfolder's own subfolders and contacts.
            Assert.Matches(@"Up to date\s*\n\s*4 folders", phone.WaitFor("4 folders"));
            TapRow(phone, "Projects");
            phone.WaitFor("Alpha Calendar");
            TapRow(phone, "Suppliers");

            Assert.Matches(@"Up to date\s*\n\s*1 folder, 1 contact", phone.WaitFor("1 folder, 1 contact"));
        }

        [Fact]
        public void AFailedSyncNowCanBeTappedAgain()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();
            phone.WaitFor("4 folders");
            phone.Send("tap Up to date");
            phone.WaitFor("Sync now");
            // The server answers me/sync with 500 for the first tap; status 0 then lets the path
            // succeed again.
            server.Http.PostAsync("admin/fail?path=me/sync&status=500", null).Result.EnsureSuccessStatusCode();

            phone.Send("tap Sync now");
            // The failed POST is awaited before the fault is cleared, so the first tap surely met
            // the failure.
            server.Poll("requests", r => r.Contains("POST me/sync"));
            server.Http.PostAsync("admin/fail?path=me/sync&status=0", null).Result.EnsureSuccessStatusCode();
            phone.Send("tap Sync now");

            // The second tap must go through and reach the limit alert, showing that the failed
            // tap left the button usable.
            phone.WaitFor("exceeded the limit of free QuabeRia Users");
        }
    }
}

/*
 * Drives the app process through its settings pages with text commands, then checks the printed
 * screens and the phone's data folder. Each test starts its own server and phone processes, signs
 * in, and reaches Settings through the folder page's action menu in OpenSettings. WaitUntil polls
 * the latest screen for conditions that WaitFor's plain substring match cannot express, such as
 * the order of two names. Server-side changes go through admin routes and are picked up by a
 * refresh on the phone. One test reopens the same data folder in a second phone process to check
 * that choices survive a restart.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace QuabeRia.Tests
{
    public class SettingsTests
    {
        /// <summary>Opens the folder page's menu (the last bare tap control) and picks Settings.</summary>
        private static string OpenSettings(PhoneProcess phone)
        {
            // Waits for the sync status text, then takes the number of the last `[n] (tap)`
            // control on that screen. For example, if both `[3] (tap)` and `[7] (tap)` appear,
            // menu is "7". Last() throws if the screen has no such control.
            string menu = Regex.Matches(phone.WaitFor("Up to date"), @"\[(\d+)\] \(tap\)").Last().Groups[1].Value;
            phone.Send("tap " + menu);
            phone.WaitFor("Dialog: Actions");
            phone.Send("answer Settings");
            return phone.WaitFor("Page: Settings");
        }

        private static string WaitUntil(PhoneProcess phone, Func<string, bool> shown)
        {
            // Polls up to 300 times at 100 ms, about 30 seconds. It then asserts once more, so a
            // timeout fails with the last screen as the message.
            for (int i = 0; i < 300 && !shown(phone.Screen); i++)
                Thread.Sleep(100);
            Assert.True(shown(phone.Screen), phone.Screen);
            return phone.Screen;
        }

        [Fact]
        public void SettingsPageShowsItsRowsTheAboutInformationAndTheVersion()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();

            OpenSettings(phone);

            // Waits for the about text instead of reusing the screen OpenSettings returned, so the
            // checks below run on a screen that already contains it.
            string screen = phone.WaitFor("1 Market Street, Springfield");
            Assert.Contains("Example Ltd", screen);
            Assert.Contains("v1.6.0", screen);
            // The leading `]` ties each label to a numbered control rather than to any text
            // containing the word.
            Assert.Contains("] Contacts", screen);
            Assert.Contains("] Calendars", screen);
        }

        [Fact]
        public void ClearCacheEmptiesTheUserFilesAndTheSizeFollows()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();

            string before = OpenSettings(phone);
            // The cache row must first show a non-zero size. `[1-9]` rules out `0 B`, so the later
            // wait for `Cache (0 B)` proves the clear changed it.
            Assert.Matches(@"Cache \([1-9][\d.]* (B|KB|MB)\)", before);
            phone.Send("tap Clear cache");

            phone.WaitFor("Cache (0 B)");
            // Clearing must remove the signed-in account's folder under files, not just empty it.
            Assert.False(Directory.Exists(Path.Combine(phone.DataFolder, "files", "alex.morgan@example.com")));
        }

        [Fact]
        public void ContactSettingsSurviveARestartAndOrderAndNameTheContacts()
        {
            using var server = new ServerProcess();
            // Adds one contact on the server before the phone starts, so the first sync already
            // includes it and its position can be checked after the settings change.
            server.Http.PostAsync("admin/folders/PFContacts/items",
                new StringContent("{\"FirstName\":\"Zoe\",\"LastName\":\"Adams\",\"DisplayName\":\"Zoe Adams\"}", Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            // Declared outside the first phone's scope so the second process can reopen the same
            // stored preferences.
            string dataFolder;
            using (var phone = new PhoneProcess(server))
            {
                dataFolder = phone.DataFolder;
                phone.SignIn();
                phone.OpenFolder("Company Contacts");
                phone.WaitFor("Zoe Adams");
                OpenSettings(phone);
                phone.Send("tap Contacts");
                // Each pass waits for Contact settings first, because picking a choice is expected
                // to return there.
                foreach (string row in new[] { "Sort order", "Display as" })
                {
                    phone.WaitFor("Page: Contact settings");
                    phone.Send("tap " + row);
                    phone.WaitFor("Page: " + row);
                    phone.Send("tap Last, First");
                }
                phone.WaitFor("Page: Contact settings");
                phone.Send("back");
                phone.WaitFor("Page: Settings");
                phone.Send("back");
                // Comparing IndexOf positions checks both settings at once: the added contact must
                // read surname first and also sort above the existing contact.
                WaitUntil(phone, s => s.Contains("Adams Zoe") && s.IndexOf("Adams Zoe") < s.IndexOf("Becker Anna"));

                // A contact deleted after the names changed is gone from the search as well.
                server.Http.DeleteAsync("admin/folders/PFContacts/items/CTben02").Result.EnsureSuccessStatusCode();
                phone.Send("refresh Adams");
                // The count of 4 and the missing name together show the deletion reached the list
                // after the refresh.
                WaitUntil(phone, s => s.Contains("4 contacts") && !s.Contains("Carter Ben"));
                // Control 2 opens search. Typing the deleted contact's first name into control 3
                // must find nothing, so the search data dropped it too.
                phone.Send("tap 2");
                phone.WaitFor("(search 'Search')");
                phone.Send("type 3 ben");
                phone.WaitFor("Nothing Found");
            }

            // Same data folder and no SignIn call: the stored session and both contact settings
            // must carry over.
            using var again = new PhoneProcess(server, dataFolder: dataFolder);
            again.OpenFolder("Company Contacts");
            WaitUntil(again, s => s.Contains("Adams Zoe") && s.IndexOf("Adams Zoe") < s.IndexOf("Becker Anna"));
        }

        [Fact]
        public void CalendarSettingsChangeTheCalendarsClockAndWeekStart()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();
            phone.OpenFolder("Team Calendar");
            phone.Send("tap More");
            phone.WaitFor("Dialog: Actions");
            phone.Send("answer Week View");
            string hours12 = phone.WaitFor(" AM ");
            // Checks the defaults: a 12-hour clock shows AM, and the week header after the `>`
            // marker starts on Sunday.
            Assert.Matches(@">\s+Su\s+Mo\s", hours12);

            phone.Send("tap More");
            phone.WaitFor("Dialog: Actions");
            phone.Send("answer Settings");
            phone.WaitFor("Page: Settings");
            phone.Send("tap Calendars");
            string page = phone.WaitFor("Use 24-hour clock");
            // Takes the number of the first switch reported off, which must be the 24-hour clock
            // row, and toggles it.
            phone.Send("toggle " + Regex.Match(page, @"\[(\d+)\] \(switch\) off").Groups[1].Value);
            phone.WaitFor("(switch) on");
            phone.Send("tap Week start");
            phone.WaitFor("Page: Week start");
            phone.Send("tap Monday");
            phone.WaitFor("Monday");
            phone.Send("back");
            phone.WaitFor("Page: Settings");
            phone.Send("back");

            // Back on the calendar, the times must read like `13:00 - 14:00` with no AM, and
            // Monday must come first.
            string hours24 = WaitUntil(phone, s => s.Contains("Page: Team Calendar") && !s.Contains(" AM ") && Regex.IsMatch(s, @"\d\d:\d\d - \d\d:\d\d"));
            Assert.Matches(@">\s+Mo\s+Tu\s", hours24);
        }
    }
}

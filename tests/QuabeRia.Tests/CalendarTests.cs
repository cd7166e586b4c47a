/*
 * End-to-end calendar tests drive a phone process against a server process. Each test sends text
 * commands such as tap, type, time, date and answer to the phone, waits for text on its rendered
 * screen, and then checks that screen and the server's stored folder JSON. Server data is added,
 * read and made to fail through /admin endpoints, and a request log there is searched by text.
 * CalendarTests builds a fresh server and phone in every test. RecurrenceTests shares one
 * signed-in phone already in week view across all its cases through the RecurrencePhone fixture,
 * so its cases post items with distinct subjects and read only their own lines.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Text;
using Xunit;

namespace QuabeRia.Tests
{
    /// <summary>
    /// Tests in one xUnit collection run one after another, and RecurrenceTests uses the same
    /// collection name, so the two classes never run at the same time.
    /// </summary>
    [Collection("Calendar")]
    public class CalendarTests
    {
        /// <summary>
        /// Read once when the class is first used, so every test in a run compares against the same
        /// UTC date, even if the run passes midnight.
        /// </summary>
        internal static readonly DateTime Today = DateTime.UtcNow.Date;

        /// <summary>The week-view line of an appointment, as the calendar prints it.</summary>
        internal static string Line(DateTime start, string times, string title) =>
            start.ToString("ddd d MMM", CultureInfo.InvariantCulture) + " " + times + " " + title;

        /// <summary>Signs in and opens the calendar.</summary>
        internal static void OpenCalendar(PhoneProcess phone)
        {
            // RecurrencePhone also calls this method, so a change here alters the starting state
            // of both test classes.
            phone.SignIn();
            phone.WaitFor("Sync source");
            phone.OpenFolder("Team Calendar");
        }

        /// <summary>A tap while the page rebuilds its views is lost, so it is repeated.</summary>
        static void TapUntil(PhoneProcess phone, string control, string shown)
        {
            // Three tries at most: the filter swallows the first two TimeoutExceptions from
            // WaitFor, and with i at 2 the third one reaches the test. A tap that did land returns
            // as soon as the expected text shows.
            for (int i = 0; ; i++)
            {
                phone.Send("tap " + control);
                try
                {
                    phone.WaitFor(shown, 10);
                    return;
                }
                catch (TimeoutException) when (i < 2)
                {
                }
            }
        }

        static void OpenWeekView(PhoneProcess phone)
        {
            OpenCalendar(phone);
            // The More tap is sent only after Room 7 is on screen.
            phone.WaitFor("Room 7");
            phone.Send("tap More");
            phone.WaitFor("Dialog: Actions");
            phone.Send("answer Week View");
            // The week view counts as ready when today's moved occurrence of the weekly meeting
            // shows at 03:00 PM; several tests later read or expect that same line.
            phone.WaitFor(Line(Today, "03:00 PM - 04:00 PM", "Weekly team meeting (moved)"));
        }

        /// <summary>
        /// Posts one appointment as raw JSON through the admin API and blocks on .Result;
        /// EnsureSuccessStatusCode throws HttpRequestException on any non-2xx answer, failing the
        /// test at this setup step.
        /// </summary>
        static void AddAppointment(ServerProcess server, string json) =>
            server.Http.PostAsync("/admin/folders/PFCalendar/items", new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();

        /// <summary>
        /// Returns the folder's stored items as raw JSON text, which tests search by plain string
        /// matching, so expected fragments must match the server's exact spelling and escaping.
        /// </summary>
        static string Calendar(ServerProcess server) => server.Http.GetStringAsync("/admin/folders/PFCalendar").Result;

        [Fact]
        public void TheCalendarShowsTheSyncedSeriesKeepsTheWeekViewAndAsksThePreviewForAnotherMonth()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            OpenWeekView(phone);

            // A week ago holds no 12:00 occurrence of the series; the series-edit test checks that
            // this same slot stays empty.
            Assert.DoesNotContain(Line(Today.AddDays(-7), "12:00 PM - 01:00 PM", "Weekly team meeting"), phone.Screen);
            // Day 10 of this month at 10:00 UTC, moved two months on; for example, a run on 20 Nov
            // 2027 gives 10 Jan 2028, because AddMonths rolls into the next year.
            var later = new DateTime(Today.Year, Today.Month, 10, 10, 0, 0, DateTimeKind.Utc).AddMonths(2);
            // ToString("s") gives a sortable time with no zone, such as 2028-01-10T10:00:00, so Z
            // is appended to mark it as UTC.
            AddAppointment(server, "{\"Subject\":\"Board dinner\",\"Start\":\"" + later.ToString("s") + "Z\",\"End\":\"" + later.AddHours(1).ToString("s") + "Z\",\"StartTimeZoneValue\":\"Europe/London\",\"EndTimeZoneValue\":\"Europe/London\"}");
            // The item is posted only after the week view is open, so its line can appear only if
            // the phone asks the server for the later range after the two > taps.
            phone.Send("tap >");
            phone.Send("tap >");
            phone.WaitFor(Line(later, "10:00 AM - 11:00 AM", "Board dinner"));

            // Leaving for the folder list and reopening the calendar must land on the week view
            // again, which today's week-view line shows.
            phone.Send("back");
            phone.WaitFor("Page: All Public Folders");
            phone.Send("tap Team Calendar");
            phone.WaitFor(Line(Today, "03:00 PM - 04:00 PM", "Weekly team meeting (moved)"));
            // The watermark and preview syncs ran side by side without an error (a cache save
            // racing a change is reported through me/SendError).
            Assert.DoesNotContain("me/SendError", server.Http.GetStringAsync("/admin/requests").Result);
        }

        [Fact]
        public void AnOccurrenceShowsItsDetails()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            OpenWeekView(phone);

            // Taps the occurrence two weeks back; Ben Carter appearing marks the details page as
            // loaded, and the screen text that WaitFor returns is checked below.
            phone.Send("tap " + Line(Today.AddDays(-14), "12:00 PM - 01:00 PM", "Weekly team meeting"));
            string screen = phone.WaitFor("Ben Carter");

            // The start is printed as MM/dd/yyyy plus 24-hour time, for example 03/02/2027 12:00
            // for an occurrence on 2 Mar 2027; invariant culture keeps the slashes fixed.
            foreach (string text in new[] { "Room 4", Today.AddDays(-14).ToString("MM/dd/yyyy", CultureInfo.InvariantCulture) + " 12:00", "Alert: 15 minutes before", "Show As: Busy", "Anna Becker" })
                Assert.Contains(text, screen);
        }

        [Fact]
        public void ANewRepeatingEventIsCreatedAfterTheEndBeforeStartMessage()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            OpenCalendar(phone);
            phone.WaitFor("Room 7");
            phone.Send("tap Add event");
            phone.WaitFor("Show As");
            phone.Send("type 2 Yoga");
            phone.Send("time 6 14:00");
            // An end at 13:00, before the 14:00 start, makes Save show the error dialog instead of
            // saving; the test then corrects the end to 15:00 before going on.
            phone.Send("time 9 13:00");
            phone.Send("tap Save");
            phone.WaitFor("Dialog: Error!: End date is earlier than Start date");
            phone.Send("answer OK");
            phone.Send("time 9 15:00");
            phone.Send("tap Repeat");
            phone.WaitFor("Page: Repeat");
            phone.Send("tap Daily");
            phone.WaitFor("day(s)");
            phone.Send("back");
            phone.WaitFor("End Repeat");
            phone.Send("tap End Repeat");
            phone.WaitFor("Number of occurrences");
            phone.Send("tap Number of occurrences");
            phone.WaitFor("1 occurrence");
            // Picks 3 occurrences instead of the shown 1, so the daily series covers today,
            // tomorrow and the day after.
            phone.Send("pick 6 3 occurrences");
            phone.Send("back");
            phone.WaitFor("Page: New Event");
            phone.Send("tap Save");
            phone.WaitFor("Page: Team Calendar");
            phone.Send("tap More");
            phone.WaitFor("Dialog: Actions");
            phone.Send("answer Week View");

            // The third occurrence shows on Today+2 at 02:00 PM - 03:00 PM, and Today+3 must stay
            // empty because the count stops at three.
            phone.WaitFor(Line(Today.AddDays(2), "02:00 PM - 03:00 PM", "Yoga"));
            Assert.DoesNotContain(Line(Today.AddDays(3), "02:00 PM - 03:00 PM", "Yoga"), phone.Screen);
            // The recurrence is stored as a JSON string inside the item, so its quotes appear with
            // backslashes in the folder text; the literal yields \"NumberOfOccurrences\":3.
            Assert.Contains("\\\"NumberOfOccurrences\\\":3", Calendar(server));
        }

        [Fact]
        public void MovingTheEndDateMovesTheStartDate()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            OpenWeekView(phone);
            phone.Send("tap Add event");
            phone.WaitFor("Show As");
            phone.Send("type 2 Yoga");
            System.Threading.Thread.Sleep(600); // the editor ignores end date changes in its first 500 ms
            // Only the end date is moved three days on; the line expected on Today+3 shows that
            // the start moved with it.
            phone.Send("date 8 " + Today.AddDays(3).ToString("yyyy-MM-dd"));
            phone.Send("tap Save");

            phone.WaitFor(Line(Today.AddDays(3), "09:00 AM - 09:30 AM", "Yoga"));
        }

        [Fact]
        public void EditingTheSeriesRenamesEveryOccurrence()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            OpenWeekView(phone);

            // Opens the occurrence a week ahead; the Choose dialog then lets the edit apply to the
            // whole series.
            phone.Send("tap " + Line(Today.AddDays(7), "12:00 PM - 01:00 PM", "Weekly team meeting"));
            phone.WaitFor("Ben Carter");
            phone.Send("tap Edit");
            phone.WaitFor("Dialog: Choose");
            phone.Send("answer Edit All Events");
            phone.WaitFor("End Repeat");
            phone.Send("type 2 Team sync");
            phone.Send("tap Save");

            // Two weeks ahead is a different occurrence from the one opened, so Team sync showing
            // there proves that the whole series was renamed.
            phone.WaitFor(Line(Today.AddDays(14), "12:00 PM - 01:00 PM", "Team sync"));
            // Subject is a top-level field, so unlike the recurrence keys its quotes are not
            // escaped in the folder JSON.
            Assert.Contains("\"Subject\":\"Team sync\"", Calendar(server));
            // The same repeat keeps the series' deleted and moved occurrences.
            Assert.DoesNotContain(Line(Today.AddDays(-7), "12:00 PM - 01:00 PM", "Team sync"), phone.Screen);
            Assert.Contains(Line(Today, "03:00 PM - 04:00 PM", "Weekly team meeting (moved)"), phone.Screen);
        }

        [Fact]
        public void DeletingOneOccurrenceLeavesTheRest()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            OpenWeekView(phone);
            // The occurrence two weeks back that this test removes.
            string gone = Line(Today.AddDays(-14), "12:00 PM - 01:00 PM", "Weekly team meeting");

            phone.Send("tap " + gone);
            phone.WaitFor("Ben Carter");
            TapUntil(phone, "Delete Event", "Dialog: This is a repeating event.");
            phone.Send("answer Delete This Event Only");
            phone.WaitFor("Page: Team Calendar");
            // Polls up to 100 times at 200 ms, about 20 seconds, for the line to leave the screen,
            // and moves on either way so that the assertion below reports a failure.
            for (int i = 0; i < 100 && phone.Screen.Contains(gone); i++)
                System.Threading.Thread.Sleep(200);

            Assert.DoesNotContain(gone, phone.Screen);
            // The next week's occurrence must remain, so only the one slot was removed.
            Assert.Contains(Line(Today.AddDays(7), "12:00 PM - 01:00 PM", "Weekly team meeting"), phone.Screen);
            // The server JSON must still name the removed occurrence's UTC start, for example
            // 2027-03-02T12:00:00Z when Today is 16 Mar 2027.
            Assert.Contains(Today.AddDays(-14).ToString("yyyy-MM-dd") + "T12:00:00Z", Calendar(server));
        }

        /// <summary>An all-day event made on a phone east of UTC is kept and shown on its own day.</summary>
        [Fact]
        public void AnAllDayEventOnABerlinPhoneLandsOnItsDay()
        {
            using var server = new ServerProcess();
            // The settings dictionary gives this phone PHONE_TIMEZONE Europe/Berlin.
            using var phone = new PhoneProcess(server, new System.Collections.Generic.Dictionary<string, string> { ["PHONE_TIMEZONE"] = "Europe/Berlin" });
            OpenCalendar(phone);
            phone.WaitFor("Room 7");
            phone.Send("tap Add event");
            phone.WaitFor("Show As");
            phone.Send("type 2 Holiday");
            // Switch 4 turns all-day on; waiting for (switch) on makes sure the dates below are
            // set only after the switch has taken effect.
            phone.Send("toggle 4");
            phone.WaitFor("(switch) on");
            // Start and end are both set to the same day, two days ahead.
            string day = Today.AddDays(2).ToString("yyyy-MM-dd");
            phone.Send("date 5 " + day);
            phone.Send("date 6 " + day);
            phone.Send("tap Save");
            phone.WaitFor("Page: Team Calendar");
            phone.Send("tap More");
            phone.WaitFor("Dialog: Actions");
            phone.Send("answer Week View");

            phone.WaitFor(Line(Today.AddDays(2), "all day", "Holiday"));
            // Midnight in Berlin is 22:00 or 23:00 UTC on the day before, yet the stored Start
            // must read the chosen date at 00:00Z.
            Assert.Contains("\"Start\":\"" + day + "T00:00:00Z\"", Calendar(server));
        }

        /// <summary>
        /// US spring-forward, 14 Mar 2027 07:00 UTC: an event at 03:00 UTC is 22:00 EST the day before,
        /// in the week view and in its details.
        /// </summary>
        [Fact]
        public void AnEventBeforeTheDaylightSavingChangeKeepsTheOldOffset()
        {
            using var server = new ServerProcess();
            // The phone runs on New York time, so the times shown follow that zone's offset.
            using var phone = new PhoneProcess(server, new System.Collections.Generic.Dictionary<string, string> { ["PHONE_TIMEZONE"] = "America/New_York" });
            AddAppointment(server, "{\"Subject\":\"Late call\",\"Start\":\"2027-03-14T03:00:00Z\",\"End\":\"2027-03-14T04:00:00Z\",\"StartTimeZoneValue\":\"America/New_York\",\"EndTimeZoneValue\":\"America/New_York\"}");
            // A daily series of two starting 13 Mar at 03:00 UTC; its second occurrence falls
            // after the change, when New York is UTC-4.
            AddAppointment(server, "{\"Subject\":\"Evening class\",\"Start\":\"2027-03-14T03:00:00Z\",\"End\":\"2027-03-14T04:00:00Z\",\"StartTimeZoneValue\":\"America/New_York\",\"EndTimeZoneValue\":\"America/New_York\","
                + "\"RecurrenceJson\":\"{\\\"Type\\\":\\\"DailyPattern\\\",\\\"Interval\\\":1,\\\"NumberOfOccurrences\\\":2,\\\"StartDate\\\":\\\"2027-03-13T00:00:00Z\\\"}\"}");
            OpenCalendar(phone);
            phone.WaitFor("Page: Team Calendar");
            phone.Send("tap More");
            phone.WaitFor("Dialog: Actions");
            phone.Send("answer Week View");
            // 03:00 UTC less five hours is 22:00 on Saturday 13 Mar, which Line prints as Sat 13
            // Mar 10:00 PM - 11:00 PM Late call.
            string line = Line(new DateTime(2027, 3, 13), "10:00 PM - 11:00 PM", "Late call");
            string screen = phone.WaitFor(line);

            // A series starting then keeps its evening time on both days.
            Assert.Contains(Line(new DateTime(2027, 3, 13), "10:00 PM - 11:00 PM", "Evening class") + "\n", screen);
            // Keeping 22:00 local on 14 Mar means 02:00 UTC on 15 Mar; stepping a whole UTC day
            // from the first start would have shown 11:00 PM. The trailing newline makes the match
            // end at the subject.
            Assert.Contains(Line(new DateTime(2027, 3, 14), "10:00 PM - 11:00 PM", "Evening class") + "\n", screen);

            phone.Send("tap " + line);
            // The details page prints start and end in 24-hour MM/dd/yyyy form, both on 13 Mar.
            phone.WaitFor("03/13/2027 22:00 - 03/13/2027 23:00");
        }

        /// <summary>A delete that fails on the network shows an error and leaves the event.</summary>
        [Fact]
        public void ADeleteLostOnTheNetworkShowsAnError()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            OpenWeekView(phone);
            // The appointment tomorrow from 09:00 AM to 10:30 AM, as the week view already shows
            // it.
            string review = Line(Today.AddDays(1), "09:00 AM - 10:30 AM", "Quarterly review");

            phone.Send("tap " + review);
            phone.WaitFor("Board room");
            // Arms the admin fail hook for the appts/instances/delete path, and only once the
            // details page is open.
            server.Http.PostAsync("admin/fail?path=appts/instances/delete&status=-1", null).Result.EnsureSuccessStatusCode();
            TapUntil(phone, "Delete Event", "Dialog: Are you sure you want to delete this event?");
            phone.Send("answer Delete Event");

            phone.WaitFor("Dialog: Error!");
            // The item is still in the server's folder, so the failed delete removed nothing.
            Assert.Contains("\"Subject\":\"Quarterly review\"", Calendar(server));
        }

        /// <summary>A sync page answered with nothing after a page that had more ends the sync.</summary>
        [Fact]
        public void AnEmptySyncPageEndsTheSync()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            OpenWeekView(phone);
            // All 101 items share one start, 3 May 2027 at 10:00 UTC; only their subjects differ.
            var day = new DateTime(2027, 5, 3, 10, 0, 0, DateTimeKind.Utc);
            for (int i = 0; i < 101; i++)
                AddAppointment(server, "{\"Subject\":\"Slot " + i + "\",\"Start\":\"" + day.ToString("s") + "Z\",\"End\":\"" + day.AddHours(1).ToString("s") + "Z\",\"StartTimeZoneValue\":\"Europe/London\",\"EndTimeZoneValue\":\"Europe/London\"}");
            // Arms the fail hook on the sync read path with status 204, HTTP's No Content, which
            // is the empty answer that must end the sync.
            server.Http.PostAsync("admin/fail?path=appts/readAppts1dot3&status=204&after=1", null).Result.EnsureSuccessStatusCode();
            // The count is taken after the week view's own syncs, so only requests made by the
            // refresh below add to it.
            int before = SyncPages(server);

            phone.Send("tap Refresh");
            phone.WaitFor("Slot 0");
            // A fixed three-second pause leaves time for any further read to reach the log before
            // the count.
            System.Threading.Thread.Sleep(3000);

            // Exactly two more reads are allowed: one page with items and the empty one. A sync
            // that went on after the empty answer would raise the count.
            Assert.Equal(before + 2, SyncPages(server));
        }

        /// <summary>
        /// Counts the lines for the read request in the server's request log text; Regex.Matches
        /// counts matches that do not overlap.
        /// </summary>
        static int SyncPages(ServerProcess server) =>
            System.Text.RegularExpressions.Regex.Matches(server.Http.GetStringAsync("/admin/requests").Result, "POST appts/readAppts1dot3").Count;
    }

    /// <summary>One signed-in phone in week view; each case adds a series and reads its lines.</summary>
    public sealed class RecurrencePhone : IDisposable
    {
        /// <summary>
        /// Created before the constructor body runs, as field initializers are, so Phone can be
        /// built against it.
        /// </summary>
        public ServerProcess Server { get; } = new ServerProcess();
        public PhoneProcess Phone { get; }

        public RecurrencePhone()
        {
            Phone = new PhoneProcess(Server);
            CalendarTests.OpenCalendar(Phone);
            Phone.WaitFor("Room 7");
            Phone.Send("tap More");
            Phone.WaitFor("Dialog: Actions");
            Phone.Send("answer Week View");
            // Only a fragment of the moved meeting's line is matched, so this wait does not depend
            // on today's date.
            Phone.WaitFor("PM Weekly team meeting (moved)");
        }

        /// <summary>
        /// The phone is disposed before the server it talks to.
        /// </summary>
        public void Dispose()
        {
            Phone.Dispose();
            Server.Dispose();
        }
    }

    /// <summary>
    /// Same collection as CalendarTests, so these cases never run alongside those tests' own
    /// servers and phones.
    /// </summary>
    [Collection("Calendar")]
    public class RecurrenceTests : IClassFixture<RecurrencePhone>
    {
        /// <summary>
        /// xUnit builds one RecurrencePhone for the whole class and passes it to every test's
        /// constructor, so each case posts to the same server and also sees items from earlier
        /// cases.
        /// </summary>
        private readonly RecurrencePhone _stand;

        public RecurrenceTests(RecurrencePhone stand)
        {
            _stand = stand;
        }

        /// <summary>Each series starts at 10:00 UTC on its first date; shown lines and lines that must not show.</summary>
        [Theory]
        [InlineData("Daily", "2027-01-04", "\"Type\":\"DailyPattern\",\"Interval\":2,\"NumberOfOccurrences\":3", "Mon 4 Jan|Wed 6 Jan|Fri 8 Jan", "Sun 10 Jan|Tue 5 Jan")]
        [InlineData("Weekly", "2027-01-05", "\"Type\":\"WeeklyPattern\",\"Interval\":1,\"DaysOfTheWeek\":[\"Tuesday\",\"Thursday\"],\"EndDate\":\"2027-01-12T23:00:00Z\"", "Tue 5 Jan|Thu 7 Jan|Tue 12 Jan", "Thu 14 Jan")]
        [InlineData("Monthly", "2027-01-15", "\"Type\":\"MonthlyPattern\",\"Interval\":1,\"DayOfMonth\":15,\"NumberOfOccurrences\":3", "Fri 15 Jan|Mon 15 Feb|Mon 15 Mar", "Thu 15 Apr")]
        [InlineData("MonthlyFirstWeekday", "2027-01-01", "\"Type\":\"RelativeMonthlyPattern\",\"Interval\":1,\"DayOfTheWeek\":\"Weekday\",\"DayOfTheWeekIndex\":\"First\",\"NumberOfOccurrences\":3", "Fri 1 Jan|Mon 1 Feb|Mon 1 Mar", "Fri 29 Jan|Fri 26 Feb")]
        [InlineData("Yearly", "2027-01-20", "\"Type\":\"YearlyPattern\",\"Month\":\"January\",\"DayOfMonth\":20,\"NumberOfOccurrences\":2", "Wed 20 Jan|Thu 20 Jan", "Sat 20 Jan")]
        [InlineData("YearlySecondTuesday", "2027-03-09", "\"Type\":\"RelativeYearlyPattern\",\"DayOfTheWeek\":\"Tuesday\",\"DayOfTheWeekIndex\":\"Second\",\"Month\":\"March\",\"NumberOfOccurrences\":2", "Tue 9 Mar|Tue 14 Mar", "Thu 9 Mar")]
        [InlineData("YearlyLaterInTheYear", "2027-01-05", "\"Type\":\"YearlyPattern\",\"Month\":\"March\",\"DayOfMonth\":20,\"NumberOfOccurrences\":2", "Sat 20 Mar|Mon 20 Mar", "Tue 5 Jan|Wed 5 Jan")]
        [InlineData("MarchTuesdayFromJanuary", "2027-01-05", "\"Type\":\"RelativeYearlyPattern\",\"DayOfTheWeek\":\"Tuesday\",\"DayOfTheWeekIndex\":\"Second\",\"Month\":\"March\",\"NumberOfOccurrences\":2", "Tue 9 Mar|Tue 14 Mar", "Tue 12 Jan|Tue 11 Jan")]
        [InlineData("MonthlyOn31st", "2027-04-05", "\"Type\":\"MonthlyPattern\",\"Interval\":1,\"DayOfMonth\":31,\"NumberOfOccurrences\":2", "Fri 30 Apr|Mon 31 May", "Mon 5 Apr")]
        // Monday 23:00 in Samoa is Tuesday 10:00 UTC; every other Samoan week, Sunday first.
        [InlineData("FortnightlySamoa", "2027-01-05", "\"Type\":\"WeeklyPattern\",\"Interval\":2,\"DaysOfTheWeek\":[\"Monday\",\"Saturday\"],\"FirstDayOfWeek\":\"Sunday\",\"NumberOfOccurrences\":4", "Tue 5 Jan|Sun 10 Jan|Tue 19 Jan|Sun 24 Jan", "Sun 17 Jan|Sun 31 Jan", "Pacific/Pago_Pago")]
        public void TheSeriesIsExpandedIntoItsOccurrences(string name, string first, string pattern, string shown, string hidden, string zone = "Europe/London")
        {
            // The first date at midnight, written with "s" plus Z as the pattern's StartDate, for
            // example 2027-01-04T00:00:00Z in the Daily case.
            var start = DateTime.Parse(first, CultureInfo.InvariantCulture);
            // The pattern is given with plain quotes and escaped here because it is embedded as a
            // string in RecurrenceJson; the item itself always runs from 10:00 to 11:00 UTC on the
            // first date.
            string json = "{\"Subject\":\"" + name + "\",\"Start\":\"" + first + "T10:00:00Z\",\"End\":\"" + first + "T11:00:00Z\",\"StartTimeZoneValue\":\"" + zone + "\",\"EndTimeZoneValue\":\"" + zone + "\","
                + "\"RecurrenceJson\":\"{" + pattern.Replace("\"", "\\\"") + ",\\\"StartDate\\\":\\\"" + start.ToString("s") + "Z\\\"}\"}";
            _stand.Server.Http.PostAsync("/admin/folders/PFCalendar/items", new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            _stand.Phone.Send("tap Refresh");

            string[] lines = shown.Split('|');
            // Waits for the last expected date and then checks them all. For Daily, interval 2
            // with three occurrences from Mon 4 Jan gives 4, 6 and 8 Jan, and Sun 10 Jan would be
            // a fourth.
            string screen = _stand.Phone.WaitFor(lines[lines.Length - 1] + " 10:00 AM - 11:00 AM " + name);
            // The newline keeps a line from matching a longer subject that starts with this one,
            // such as Monthly inside MonthlyFirstWeekday or Yearly inside YearlySecondTuesday.
            foreach (string day in lines)
                Assert.Contains(day + " 10:00 AM - 11:00 AM " + name + "\n", screen);
            // Hidden dates include days between occurrences, the next one past the count or end
            // date, and the first date itself where it is off the pattern, such as Mon 5 Apr in
            // the 31st-of-month case, whose first occurrence is Fri 30 Apr.
            foreach (string day in hidden.Split('|'))
                Assert.DoesNotContain(day + " 10:00 AM - 11:00 AM " + name + "\n", screen);
        }

        /// <summary>An event through the night keeps its start day's line, up to that day's end.</summary>
        [Fact]
        public void AnOvernightEventEndsOnItsStartDay()
        {
            // In January, London time equals UTC, so 20:00 UTC shows as 08:00 PM on Mon 11 Jan.
            string json = "{\"Subject\":\"Night shift\",\"Start\":\"2027-01-11T20:00:00Z\",\"End\":\"2027-01-12T08:00:00Z\",\"StartTimeZoneValue\":\"Europe/London\",\"EndTimeZoneValue\":\"Europe/London\"}";
            _stand.Server.Http.PostAsync("/admin/folders/PFCalendar/items", new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            _stand.Phone.Send("tap Refresh");

            _stand.Phone.WaitFor("Mon 11 Jan 08:00 PM - 11:59 PM Night shift");
        }

        [Fact]
        public void DeletedAndModifiedOccurrencesReplaceTheirDates()
        {
            // A three-day daily series from 1 Feb, with 2 Feb deleted and the 3 Feb occurrence,
            // keyed by its OriginalStart at 10:00, moved to 16:00 under a new subject.
            string json = "{\"Subject\":\"Standup\",\"Start\":\"2027-02-01T10:00:00Z\",\"End\":\"2027-02-01T11:00:00Z\",\"StartTimeZoneValue\":\"Europe/London\",\"EndTimeZoneValue\":\"Europe/London\","
                + "\"RecurrenceJson\":\"{\\\"Type\\\":\\\"DailyPattern\\\",\\\"Interval\\\":1,\\\"NumberOfOccurrences\\\":3,\\\"StartDate\\\":\\\"2027-02-01T00:00:00Z\\\"}\","
                + "\"DeletedOccurrences\":[\"2027-02-02T10:00:00Z\"],\"HasModifiedOccurences\":true,\"ModifiedOccurrences\":[{\"UniqueId\":\"m3\",\"Subject\":\"Standup (late)\",\"Start\":\"2027-02-03T16:00:00Z\",\"End\":\"2027-02-03T17:00:00Z\","
                + "\"StartTimeZoneValue\":\"Europe/London\",\"EndTimeZoneValue\":\"Europe/London\",\"OriginalStart\":\"2027-02-03T10:00:00Z\"}]}";
            _stand.Server.Http.PostAsync("/admin/folders/PFCalendar/items", new StringContent(json, Encoding.UTF8, "application/json")).Result.EnsureSuccessStatusCode();
            _stand.Phone.Send("tap Refresh");

            string screen = _stand.Phone.WaitFor("Wed 3 Feb 04:00 PM - 05:00 PM Standup (late)");
            Assert.Contains("Mon 1 Feb 10:00 AM - 11:00 AM Standup\n", screen);
            // Neither the deleted 2 Feb slot nor the moved occurrence's old 10:00 slot may still
            // show.
            Assert.DoesNotContain("Tue 2 Feb 10:00 AM - 11:00 AM Standup\n", screen);
            Assert.DoesNotContain("Wed 3 Feb 10:00 AM - 11:00 AM Standup\n", screen);
        }
    }
}

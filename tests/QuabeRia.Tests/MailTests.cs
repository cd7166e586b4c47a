/*
 * Mail folder tests that open the support inbox on an iOS or Android phone. They check list order,
 * search, read-state toggles, the details page, inline images, attachments and recovery from
 * server faults and timeouts. Admin sends any HTTP method to the server's admin routes to add,
 * change or delete mails and to inject failures and delays. ServerIsRead reads the mail folder
 * back through the same routes. Several steps wait for the list's own sync to settle, watching the
 * "(list) refreshing" marker, because cached rows show first and the sync's answer can redraw
 * them.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace QuabeRia.Tests
{
    /// <summary>Mail: list, search, read state, details, attachments (issue 8).</summary>
    public class MailTests
    {
        /// <summary>
        /// Returns only once the message count and the first row show. The caller owns the phone
        /// and disposes it with using.
        /// </summary>
        private static PhoneProcess OpenInbox(ServerProcess server, string platform = "iOS")
        {
            var phone = new PhoneProcess(server, platform);
            phone.SignIn();
            phone.OpenFolder("Support Inbox", "(MailPage)");
            phone.WaitFor("3 messages");
            phone.WaitFor("Anna Becker");
            return phone;
        }

        /// <summary>
        /// The JSON body is attached only when one is given. A non-success answer throws through
        /// EnsureSuccessStatusCode.
        /// </summary>
        private static void Admin(ServerProcess server, HttpMethod method, string route, string json = null)
        {
            var request = new HttpRequestMessage(method, "admin/" + route);
            if (json != null)
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            server.Http.SendAsync(request).Result.EnsureSuccessStatusCode();
        }

        /// <summary>Whether the server holds the mail as read, once it answers as expected or time runs out.</summary>
        private static bool ServerIsRead(ServerProcess server, string mailId, bool expected)
        {
            // Starts at the opposite of expected so the loop runs at least once. It stops when the
            // server's value matches or after 100 reads 100 ms apart, about 10 seconds, and
            // returns the last value read. A mail that is not found leaves the value at !expected.
            bool isRead = !expected;
            for (int i = 0; i < 100 && isRead != expected; i++, Thread.Sleep(100))
            {
                using var folder = JsonDocument.Parse(server.Http.GetStringAsync("admin/folders/PFMail").Result);
                foreach (var item in folder.RootElement.GetProperty("Items").EnumerateArray())
                    if (item.GetProperty("Id").GetString() == mailId)
                        isRead = item.GetProperty("Data").GetProperty("IsRead").GetBoolean();
            }
            return isRead;
        }

        [Fact]
        public void TheListShowsTheFolderNewestFirstAndPullToRefreshTakesTheServersChanges()
        {
            using var server = new ServerProcess();
            using var phone = OpenInbox(server);
            // Rows run newest first, so the three subjects must appear top to bottom in that
            // order.
            string screen = phone.WaitFor("2 Unread");
            Assert.True(screen.IndexOf("Invoice March") < screen.IndexOf("Order 1042 delayed") && screen.IndexOf("Order 1042 delayed") < screen.IndexOf("Welcome to the support inbox"));

            // One mail is added, one renamed and one deleted on the server. After the refresh the
            // count stays 3 (3 + 1 − 1), and unread stays 2 because an unread mail is added and
            // the unread welcome mail is removed.
            Admin(server, HttpMethod.Post, "folders/PFMail/items", "{\"Subject\":\"New shipment\",\"From\":{\"Name\":\"Dan Evans\",\"Email\":\"dan@example.com\"},\"Sent\":\"2099-01-01T10:00:00Z\",\"BodyHtml\":\"<p>Today</p>\",\"IsRead\":false}");
            Admin(server, HttpMethod.Put, "folders/PFMail/items/MLorder02", "{\"Subject\":\"Order 1042 shipped\"}");
            Admin(server, HttpMethod.Delete, "folders/PFMail/items/MLwelcome01");
            phone.Send("refresh");

            screen = phone.WaitFor("Order 1042 shipped");
            Assert.DoesNotContain("Welcome to the support inbox", screen);
            // The added mail carries the latest send time, so it must sit above the previous top
            // row.
            Assert.True(screen.IndexOf("New shipment") < screen.IndexOf("Invoice March"));
            Assert.Contains("3 messages", screen);
            Assert.Contains("2 Unread", screen);
        }

        [Fact]
        public void SearchListsOnlyTheMatchingMails()
        {
            using var server = new ServerProcess();
            using var phone = OpenInbox(server);

            // The search must narrow the list to the one matching mail.
            phone.Send("type 1 order");

            string screen = phone.WaitFor("Search Results: 1 messages");
            // The count may be printed a moment before the rows are replaced.
            for (int i = 0; i < 50 && screen.Contains("Anna Becker"); i++)
            {
                Thread.Sleep(100);
                screen = phone.Screen;
            }
            Assert.Contains("Ben Carter", screen);
            Assert.DoesNotContain("Anna Becker", screen);
        }

        [Fact]
        public void SwipingAMailTogglesItsReadStateOnTheListAndTheServer()
        {
            using var server = new ServerProcess();
            using var phone = OpenInbox(server);
            // A list left with back no longer counts the changes of the one opened after it.
            phone.Send("back");
            phone.WaitFor("Page: All Public Folders");
            phone.OpenFolder("Support Inbox", "(MailPage)");
            phone.WaitFor("Anna Becker");
            // The cached rows show before the list's own sync is answered; that answer sets the
            // unread count, so the swipe waits for it: the second sync sent, then the list idle.
            server.Poll("requests", requests => Regex.Matches(requests, "POST mails/sync").Count == 2);
            // Has the phone print its screen up to 100 times, 100 ms apart, until the list no
            // longer shows the refreshing marker.
            for (int i = 0; i < 100; i++, Thread.Sleep(100))
            {
                phone.Send("show");
                // Waiting for the end marker makes the following Screen read see the screen just
                // printed.
                phone.WaitFor("=== END ===");
                if (!phone.Screen.Contains("(list) refreshing"))
                    break;
            }

            // The swipe marks the unread invoice mail read: the phone's unread count goes from 2
            // to 1, and the server's item must turn read.
            phone.Send("swipe Fabrikam Billing");
            phone.WaitFor("1 Unread");
            Assert.True(ServerIsRead(server, "MLinvoice03", true));
            // After half a second the count must still be 1, so a later redraw did not restore the
            // old value.
            Thread.Sleep(500);
            Assert.Contains("1 Unread", phone.Screen);

            // A second swipe toggles it back to 2 unread. ServerIsRead returns the last value
            // read, so false here means the server holds the mail unread.
            phone.Send("swipe Fabrikam Billing");
            phone.WaitFor("2 Unread");
            Assert.False(ServerIsRead(server, "MLinvoice03", false));
        }

        [Fact]
        public void AFailedToggleIsUndoneSoTheNextSwipeStillMarksTheMailRead()
        {
            using var server = new ServerProcess();
            using var phone = OpenInbox(server);
            // mrkread answers 500, so the swipe's change must be undone and the count stays at 2
            // unread.
            Admin(server, HttpMethod.Post, "fail?path=mrkread&status=500");

            phone.Send("swipe Fabrikam Billing");
            // Waits up to 10 seconds for the failed request to reach the server, then one more
            // second for the undo to show.
            for (int i = 0; i < 100 && !server.Http.GetStringAsync("admin/requests").Result.Contains("mrkread/MLinvoice03"); i++)
                Thread.Sleep(100);
            Thread.Sleep(1000);
            Assert.Contains("2 Unread", phone.Screen);
            Admin(server, HttpMethod.Post, "fail?path=mrkread&status=0");
            // With the fault cleared, the same swipe must mark the mail read. That holds only if
            // the failed toggle left the mail unread and not flipped.
            phone.Send("swipe Fabrikam Billing");

            phone.WaitFor("1 Unread");
            Assert.True(ServerIsRead(server, "MLinvoice03", true));
        }

        [Theory]
        [InlineData("iOS")]
        [InlineData("Android")]
        public void DetailsShowTheBodyWithItsInlineImageAndMarkTheMailRead(string platform)
        {
            using var server = new ServerProcess();
            using var phone = OpenInbox(server, platform);

            // Opening the mail saves its inline image under the attachment id in the signed-in
            // user's files folder, and the page refers to it by that relative path. Opening the
            // mail must also mark it read on the server.
            phone.Send("tap Anna Becker");
            string screen = phone.WaitFor("[image ./ATlogo1/logo.png]");
            Assert.Contains("Our new logo", screen);
            Assert.True(File.Exists(Path.Combine(phone.DataFolder, "files", "alex.morgan@example.com", "ATlogo1", "logo.png")));
            Assert.True(ServerIsRead(server, "MLwelcome01", true));
            // Details lists the recipients, including Cc; tapping the sender there shows the
            // sender's address.
            phone.Send("tap Details");
            Assert.Contains("clara.diaz@example.com", phone.WaitFor("Cc:"));
            phone.Send("tap Anna Becker");
            phone.WaitFor("anna.becker@example.com");

            // Back must show the list with the unread count down from 2 to 1.
            phone.Send("back");
            phone.WaitFor("1 Unread");
        }

        [Fact]
        public void InlineImagesWhoseIdsDifferInTheLastCharacterEachGetTheirOwnFile()
        {
            using var server = new ServerProcess();
            // Gives one mail two inline images whose content ids are img1 and img, so one id is
            // the other with one character more. Each id must still resolve to its own attachment
            // file.
            Admin(server, HttpMethod.Put, "folders/PFMail/items/MLorder02",
                "{\"BodyHtml\":\"<p><img src=\\\"cid:img1\\\"><img src=\\\"cid:img\\\"></p>\",\"Attachments\":["
                + "{\"Id\":\"ATa\",\"Name\":\"a.png\",\"Size\":1,\"Type\":\"image/png\",\"IsInline\":true,\"ContentId\":\"img1\",\"Content\":\"AA==\"},"
                + "{\"Id\":\"ATb\",\"Name\":\"b.png\",\"Size\":1,\"Type\":\"image/png\",\"IsInline\":true,\"ContentId\":\"img\",\"Content\":\"AA==\"}]}");
            using var phone = OpenInbox(server);

            // The second opening takes both images from the cache, in the page's order.
            phone.Send("tap Ben Carter");
            // The first opening waits only for the second image; both images are checked together
            // after the mail is reopened.
            phone.WaitFor("[image ./ATb/b.png]");
            phone.Send("back");
            phone.WaitFor("Page: Support Inbox");
            phone.Send("tap Ben Carter");

            // Both images must show, a.png before b.png, in the order they take in the body.
            phone.WaitFor("[image ./ATa/a.png] [image ./ATb/b.png]");
        }

        [Theory]
        [InlineData("iOS")]
        [InlineData("Android")]
        public void AMailWithNoSenderShowsAnImageWhoseAltComesFirstAndTakesATapOnTheSender(string platform)
        {
            using var server = new ServerProcess();
            using var phone = OpenInbox(server, platform);
            // The added mail has recipients but no From field, and its inline image has its alt
            // attribute before src.
            Admin(server, HttpMethod.Post, "folders/PFMail/items",
                "{\"Subject\":\"No sender\",\"To\":[{\"Name\":\"Support\",\"Email\":\"support@example.com\"}],\"Sent\":\"2099-01-01T10:00:00Z\","
                + "\"BodyHtml\":\"<p><img alt=\\\"Chart\\\" src=\\\"cid:chart1\\\"></p>\",\"IsRead\":false,\"Attachments\":["
                + "{\"Id\":\"ATchart\",\"Name\":\"chart.png\",\"Size\":1,\"Type\":\"image/png\",\"IsInline\":true,\"ContentId\":\"chart1\",\"Content\":\"AA==\"}]}");
            phone.Send("refresh");
            phone.WaitFor("No sender");

            // With no sender the row shows the date first; the list takes the tap once its sync is done.
            phone.OpenFolder("/2099", "(MailDetailsPage");
            phone.WaitFor("[image ./ATchart/chart.png]");
            // Taps the image's tappable and then Details on a mail with no sender. The output must
            // contain no null-reference message.
            phone.Send("tap (tap)");
            phone.Send("tap Details");
            phone.WaitFor("Cc:");
            Assert.DoesNotContain("Object reference", phone.Output);
        }

        [Fact]
        public void AFolderInfoRequestThatTimesOutLetsTheNextPullToRefreshSync()
        {
            using var server = new ServerProcess();
            using var phone = OpenInbox(server);
            // Waits up to 30 seconds for the first sync to settle, with 2 unread shown and no
            // refreshing marker, before the delay is set.
            for (int i = 0; i < 300 && (!phone.Screen.Contains("2 Unread") || phone.Screen.Contains("(list) refreshing")); i++)
                Thread.Sleep(100);
            // getfolder is held for 160 seconds, longer than the app's limit, so the refresh times
            // out on the phone.
            Admin(server, HttpMethod.Post, "delay?path=getfolder&seconds=160");
            phone.Send("refresh");
            phone.WaitFor("(list) refreshing");

            // The app gives the request 150 seconds.
            for (int i = 0; i < 200 && phone.Screen.Contains("(list) refreshing"); i++)
                Thread.Sleep(1000);
            // With the delay cleared and a new mail added, the next refresh must sync and show
            // that mail, so the timed-out request left no refresh blocked.
            Admin(server, HttpMethod.Post, "delay?path=getfolder&seconds=0");
            Admin(server, HttpMethod.Post, "folders/PFMail/items", "{\"Subject\":\"New shipment\",\"From\":{\"Name\":\"Dan Evans\",\"Email\":\"dan@example.com\"},\"Sent\":\"2099-01-01T10:00:00Z\",\"BodyHtml\":\"<p>Today</p>\",\"IsRead\":false}");
            phone.Send("refresh");

            phone.WaitFor("New shipment");
        }

        [Fact]
        public void AnUpdateOfAMailOffTheSearchResultsDoesNotHideTheUpdatesAfterIt()
        {
            using var server = new ServerProcess();
            using var phone = OpenInbox(server);
            // The search for 1042 leaves one result. The welcome mail, which is not in the
            // results, is then changed before the listed order mail.
            phone.Send("type 1 1042");
            phone.WaitFor("Search Results: 1 messages");

            Admin(server, HttpMethod.Put, "folders/PFMail/items/MLwelcome01", "{\"Subject\":\"Welcome again\"}");
            Admin(server, HttpMethod.Put, "folders/PFMail/items/MLorder02", "{\"Subject\":\"Order 1042 shipped\"}");
            phone.Send("refresh");

            // The listed mail's rename must still show, although the update to the hidden mail
            // came first.
            phone.WaitFor("Order 1042 shipped");
        }

        [Fact]
        public void AnAttachmentIsFetchedAndSharedOneOfNoTypeGetsTheMessageAndADeletedMailIsReported()
        {
            using var server = new ServerProcess();
            // The order mail gets one non-inline attachment with neither a name nor a type.
            Admin(server, HttpMethod.Put, "folders/PFMail/items/MLorder02",
                "{\"Attachments\":[{\"Id\":\"ATitem5\",\"Name\":null,\"Size\":10,\"Type\":null,\"IsInline\":false}]}");
            using var phone = OpenInbox(server);

            // The first mail's text attachment is fetched and shared. The output must give its
            // path under the attachment id and its 29-byte size.
            phone.Send("tap Anna Becker");
            phone.WaitFor("notes.txt");
            phone.Send("tap notes.txt");
            phone.WaitFor("Shared file");
            Assert.Matches("Shared file .*/ATnotes2/notes.txt \\(29 bytes\\)", phone.Output);
            phone.Send("back");

            // The nameless attachment is listed as (No name), and tapping it shows the desktop
            // message.
            phone.Send("tap Ben Carter");
            phone.WaitFor("(No name)");
            phone.Send("tap (No name)");
            phone.WaitFor("To view content of this attachment please use desktop Outlook");
            phone.Send("answer OK");
            phone.Send("back");

            // The invoice mail is deleted on the server while it is still listed. Opening it
            // reports that it no longer exists, and after OK the list drops it, leaving 2
            // messages.
            Admin(server, HttpMethod.Delete, "folders/PFMail/items/MLinvoice03");
            phone.Send("tap Fabrikam Billing");
            phone.WaitFor("Item does not exist anymore");
            phone.Send("answer OK");
            Assert.DoesNotContain("Invoice March", phone.WaitFor("2 messages"));
        }
    }
}

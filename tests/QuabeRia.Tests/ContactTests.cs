/*
 * Contact-folder tests each start a fresh server and phone, send text commands, read the rendered
 * screen, and check the server through the admin folder API and request log. Refresh is tested by
 * changing server data directly with admin POST, PUT and DELETE calls. Searching, the details
 * actions, and creating, editing and deleting contacts are all done through the phone. The last
 * test calls ContactDetails.IsEqual and IsEmpty directly, without a phone.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using QuabeRia.Apps.Common.Models;
using Xunit;

namespace QuabeRia.Tests
{
    public class ContactTests
    {
        /// <summary>Signs in and opens the seeded contact folder.</summary>
        private static void OpenContacts(PhoneProcess phone)
        {
            phone.SignIn();
            phone.OpenFolder("Company Contacts", "David Evans");
            Thread.Sleep(1000);
        }

        /// <summary>
        /// waitFor defaults to the Delete Contact button as the sign that the details page is open;
        /// the photo test waits on the image instead.
        /// </summary>
        private static void OpenDetails(PhoneProcess phone, string name, string waitFor = "Delete Contact")
        {
            phone.Send("tap " + name);
            phone.WaitFor(waitFor);
            Thread.Sleep(1000);
        }

        /// <summary>
        /// Returns the contact folder's stored items as raw JSON text for string and regex checks.
        /// </summary>
        private static string Contacts(ServerProcess server) => server.Http.GetStringAsync("/admin/folders/PFContacts").Result;

        [Fact]
        public void TheListLoadsSortedAndPullToRefreshPicksUpTheServersChanges()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            OpenContacts(phone);
            // Each [^\[]*\[\d+\] step skips text up to the next numbered control, so the four
            // names must appear in this order.
            Assert.Matches("Anna Becker[^\\[]*\\[\\d+\\] Ben Carter[^\\[]*\\[\\d+\\] Clara Diaz[^\\[]*\\[\\d+\\] David Evans", phone.Screen);

            server.Http.PostAsync("/admin/folders/PFContacts/items", new StringContent("{\"FirstName\":\"Aaron\",\"LastName\":\"Zeller\"}")).Result.EnsureSuccessStatusCode();
            // The PUT sends only FirstName, and the list then expects Benjamin Carter, so the last
            // name is kept.
            server.Http.PutAsync("/admin/folders/PFContacts/items/CTben02", new StringContent("{\"FirstName\":\"Benjamin\"}")).Result.EnsureSuccessStatusCode();
            server.Http.DeleteAsync("/admin/folders/PFContacts/items/CTclara03").Result.EnsureSuccessStatusCode();
            phone.Send("refresh Anna");

            string screen = phone.WaitFor("Aaron Zeller");
            // Aaron Zeller sorting before Anna Becker shows that the order follows first names; by
            // last name, Zeller would come last.
            Assert.Matches("Aaron Zeller[^\\[]*\\[\\d+\\] Anna Becker[^\\[]*\\[\\d+\\] Benjamin Carter", screen);
            // Four contacts, plus Aaron and minus Clara, leave four, and Clara must be gone from
            // that screen.
            Assert.DoesNotContain("Clara", phone.WaitFor("4 contacts"));
        }

        [Fact]
        public void SearchFiltersTheListAndShowsNothingFound()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            OpenContacts(phone);

            phone.Send("tap 2");
            phone.WaitFor("(search 'Search')");
            phone.Send("type 3 example.com");
            // The query example.com is expected to match Anna and Clara only.
            string screen = phone.WaitFor("Search results: 2 contacts");
            Assert.Contains("Anna Becker", screen);
            Assert.Contains("Clara Diaz", screen);
            Assert.DoesNotContain("Ben Carter", screen);

            // A query with no match shows Nothing Found, and Cancel brings back the full list,
            // including David Evans.
            phone.Send("type 3 zzz");
            phone.WaitFor("Nothing Found");
            phone.Send("tap Cancel");
            phone.WaitFor("David Evans");
        }

        [Fact]
        public void OnAndroidTheSearchItemOpensTheInPageSearchBar()
        {
            using var server = new ServerProcess();
            // The second argument gives this phone Android; there the search bar opens from
            // searchItem instead of control 2 as in the test above.
            using var phone = new PhoneProcess(server, "Android");
            OpenContacts(phone);

            phone.Send("tap searchItem");
            phone.WaitFor("(search)");
            phone.Send("type 2 northwind");
            Assert.Contains("Ben Carter", phone.WaitFor("Search results: 1 contact"));
        }

        [Fact]
        public void DetailsShowThePhotoAndOpenTheDialerMailAndMaps()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            OpenContacts(phone);
            // Anna's details count as ready once her image control shows.
            OpenDetails(phone, "Anna", "(image) CTanna01.png");

            phone.Send("tap Mobile");
            phone.WaitFor(">> Dialing +1 555 0101");
            phone.Send("tap Email 2");
            phone.WaitFor(">> Opened mailto:anna@home.example.org");
            // Reads the number of the last control labelled Work from the screen and taps it as
            // the postal address; any earlier Work entries are passed over.
            string address = Regex.Matches(phone.Screen, @"\[(\d+)\] Work").Last().Groups[1].Value;
            phone.Send("tap " + address);
            // The address lines are joined by %0A, an encoded newline, and spaces become +.
            phone.WaitFor(">> Opened http://maps.apple.com/?q=1+Market+Street%0ASpringfield+IL+62701%0AUSA");
        }

        [Fact]
        public void ANewContactWithAPhoneNotesAndPhotoReachesTheListAndTheServer()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            OpenContacts(phone);
            string photo = Path.Combine(server.Folder, "greta.png");
            // The embedded base64 bytes are written to greta.png in the server's folder, and that
            // path is later sent as the picture picker's answer.
            File.WriteAllBytes(photo, System.Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8BQDwAEhQGAhKmMIQAAAABJRU5ErkJggg=="));

            phone.Send("tap (tap)");
            phone.WaitFor("Add New Contact");
            phone.Send("answer Add New Contact");
            phone.WaitFor("(toolbar) Save"); // shown once the fields are laid out
            phone.Send("type 3 Greta");
            phone.Send("type 4 Hansen");
            Thread.Sleep(1000);
            phone.Send("tap add phone");
            phone.WaitFor("Page: Add Phone");
            phone.Send("tap Mobile");
            phone.WaitFor("Remove");
            phone.Send("type 9 +1 555 0123");
            phone.Send("tap add field");
            phone.WaitFor("Page: Add Field");
            phone.Send("tap Notes");
            phone.WaitFor("Page: Notes");
            phone.Send("type 2 Met at the fair");
            phone.Send("tap Confirm");
            phone.WaitFor("Met at the fair");
            phone.Send("tap 2");
            phone.WaitFor("Question: Picture picker");
            phone.Send(photo);
            // The image control labelled 2 appears once the photo is loaded into the form.
            phone.WaitFor("[2] (image)");
            phone.Send("tap Save");

            // Four contacts plus Greta make five.
            phone.WaitFor("5 contacts");
            phone.WaitFor("Greta Hansen");
            string stored = Contacts(server);
            // The stored item must flag a photo and carry Greta Hansen as the DisplayName inside
            // Data; [^}]* keeps the match within that Data object.
            Assert.Matches("\"HasPhoto\":true,\"PhotoSize\":70,\"Data\":\\{[^}]*\"DisplayName\":\"Greta Hansen\"", stored);
            Assert.Contains("{\"Name\":\"MobilePhone\",\"Title\":\"Mobile\",\"Value\":\"+1 555 0123\"", stored);
            Assert.Contains("\"Value\":\"Met at the fair\"", stored);
        }

        [Fact]
        public void EditingSavesOnlyAChangeAndAsksBeforeDroppingOne()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            OpenContacts(phone);
            OpenDetails(phone, "Anna");
            phone.Send("tap Edit");
            phone.WaitFor("(EditContactPage)");
            phone.WaitFor("Save");
            Thread.Sleep(1000);

            // A field added and left empty is no change.
            phone.Send("tap add phone");
            phone.WaitFor("Page: Add Phone");
            phone.Send("tap Home");
            // Polls up to 300 times at 100 ms, about 30 seconds, until the edit page is back and
            // one line holds only Home; Multiline lets ^ and $ match at each line.
            for (int i = 0; i < 300 && !(phone.Screen.Contains("(EditContactPage)") && Regex.IsMatch(phone.Screen, @"^\s+Home\s*$", RegexOptions.Multiline)); i++)
                Thread.Sleep(100);
            phone.Send("tap Save");
            phone.WaitFor("There is no changes");
            // No request path containing /update/ may be in the server's log, so the empty Home
            // field sent nothing.
            Assert.DoesNotContain("/update/", server.Http.GetStringAsync("admin/requests").Result);
            phone.Send("answer OK");
            phone.Send("type 4 Berger");
            // Going back with an unsaved change asks first; answering No keeps the page and the
            // change, which Save then stores.
            phone.Send("back");
            phone.WaitFor("Are you sure you want to cancel changes?");
            phone.Send("answer No");
            phone.Send("tap Save");

            Assert.Contains("(ContactDetailsPage)", phone.WaitFor("Anna Berger"));
            phone.Send("back");
            phone.WaitFor("(FolderDataPage)");
            // The new name must reach both the details page and the folder list.
            Assert.Contains("(FolderDataPage)", phone.WaitFor("Anna Berger"));
            Assert.Contains("\"LastName\":\"Berger\"", Contacts(server));
        }

        [Fact]
        public void DeletingFromTheDetailsAfterTheConfirmationRemovesTheContact()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            OpenContacts(phone);
            OpenDetails(phone, "David");

            phone.Send("tap Delete Contact");
            phone.WaitFor("Dialog: Delete Contact: Are you sure");
            phone.Send("answer Yes");

            // Four contacts less David leave three.
            Assert.DoesNotContain("David Evans", phone.WaitFor("3 contacts"));
            // The server keeps the contact's record, marked Deleted true.
            Assert.Contains("\"Id\":\"CTdavid04\",\"Deleted\":true", Contacts(server));
        }

        [Fact]
        public void AnUnchangedFormEqualsTheContactAndAnEmptyNewContactAsksNothing()
        {
            // Builds an Anna with one mobile phone; only the FileAs flag and the number vary.
            ContactDetails Contact(string fileAs, string phone) => new ContactDetails
            {
                FirstName = "Anna", FileAsFlag = fileAs,
                Sections = new List<DetailsSection> { new DetailsSection { Type = SectionType.Phones, Fields = new List<DetailsField> { new DetailsField("MobilePhone", "Mobile", phone) } } }
            };

            // FileAsFlag None and an empty flag count as equal when everything else matches, while
            // a different phone number does not.
            Assert.True(Contact("None", "1").IsEqual(Contact("", "1")));
            Assert.False(Contact("None", "1").IsEqual(Contact("None", "2")));
            // A contact with no sections and flag None counts as empty; a pending photo change on
            // its own makes one non-empty.
            Assert.True(new ContactDetails { FileAsFlag = "None", Sections = new List<DetailsSection>() }.IsEmpty());
            Assert.False(new ContactDetails { PhotoChange = new byte[] { 1 } }.IsEmpty());
        }
    }
}

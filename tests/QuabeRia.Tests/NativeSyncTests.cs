/*
 * Tests for native sync, which copies the server's contact folders into the phone's address book
 * as one group per folder. They cover the settings page, syncs started with the phone's try
 * command, server-side changes, licence and removal states, and failures. Results are read from
 * the contacts command's address book printout and from the server's admin state. Post sends to
 * the admin prefix and returns the response text without checking its status, which lets tests set
 * faults and items in one call.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using Xunit;

namespace QuabeRia.Tests
{
    public class NativeSyncTests
    {
        /// <summary>
        /// The leading slash joins this prefix to the server's root, so the admin route is reached
        /// however the base address ends.
        /// </summary>
        private const string Admin = "/admin/";

        /// <summary>
        /// Opens the page through the more button's Actions dialog and Settings. Waiting for the
        /// folder count first makes sure the root list is drawn.
        /// </summary>
        private static void OpenNativeSyncPage(PhoneProcess phone)
        {
            phone.WaitFor("4 folders");
            phone.Send("tap (tap)");
            phone.WaitFor("Dialog: Actions");
            phone.Send("answer Settings");
            phone.WaitFor("Page: Settings");
            phone.Send("tap Native Sync");
            phone.WaitFor("Page: Native Sync");
        }

        /// <summary>Asks the phone for its address book until it shows the text.</summary>
        private static string AddressBookShows(PhoneProcess phone, string text)
        {
            // Up to 40 printouts about 300 ms apart. Each check reads only the latest printout,
            // from its last header to the end of the output, so an older printout cannot match.
            for (int i = 0; i < 40; i++)
            {
                phone.Send("contacts");
                phone.WaitFor(">> Address book:");
                Thread.Sleep(300);
                string printed = phone.Output.Substring(phone.Output.LastIndexOf(">> Address book:", StringComparison.Ordinal));
                if (printed.Contains(text, StringComparison.Ordinal))
                    return printed;
            }
            // On timeout the message carries the last printout for diagnosis.
            throw new TimeoutException("The address book never showed \"" + text + "\":\n" + phone.Output.Substring(phone.Output.LastIndexOf(">> Address book:", StringComparison.Ordinal)));
        }

        /// <summary>Sends one "try" and returns what it printed.</summary>
        private static string TryOnce(PhoneProcess phone)
        {
            // Records the output length so that only text printed after this try is read. It waits
            // up to 60 seconds for the result line and returns whatever appeared, even when no
            // result came.
            int from = phone.Output.Length;
            phone.Send("try");
            DateTime until = DateTime.UtcNow.AddSeconds(60);
            while (!phone.Output.Substring(from).Contains(">> try: ") && DateTime.UtcNow < until)
                Thread.Sleep(100);
            return phone.Output.Substring(from);
        }

        /// <summary>
        /// A profile reload still in flight (the page reloads the user) cancels a running sync at
        /// the licence check, as on a phone; such a try is repeated.
        /// </summary>
        private static void Try(PhoneProcess phone)
        {
            // Three tries at most, counting attempts 0, 1 and 2; a third failure throws with its
            // printout.
            for (int attempt = 0; ; attempt++)
            {
                string said = TryOnce(phone);
                if (said.Contains(">> try: Success"))
                    return;
                if (attempt == 2)
                    throw new TimeoutException("The native sync try did not succeed:\n" + said);
            }
        }

        private static string Post(ServerProcess server, string path, string json = "{}") =>
            server.Http.PostAsync(Admin + path, new StringContent(json)).Result.Content.ReadAsStringAsync().Result;

        [Fact]
        public void TheNativeSyncPageShowsTheNoLicenceHeaderAndTheFoldersToSync()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();

            OpenNativeSyncPage(phone);

            // Without a licence the page shows the notice, lists both contact folders and shows
            // the switch off and disabled, and the address book holds no groups or contacts.
            string screen = phone.WaitFor("QuabeRia - Alpha Contacts");
            Assert.Contains("needs a QuabeRia license", screen);
            Assert.Contains("QuabeRia - Company Contacts", screen);
            Assert.Contains("(switch) off (disabled)", screen);
            Assert.Contains("0 contact(s)", AddressBookShows(phone, "0 group(s)"));
        }

        [Fact]
        public void WithoutContactsAccessThePageSaysSo()
        {
            using var server = new ServerProcess();
            // The phone starts with its contacts permission set to denied.
            using var phone = new PhoneProcess(server, new Dictionary<string, string> { ["PHONE_CONTACTS_PERMISSION"] = "denied" });
            phone.SignIn();

            OpenNativeSyncPage(phone);

            // The no-access text must show in place of the licence notice.
            Assert.DoesNotContain("needs a QuabeRia license", phone.WaitFor("no access to your contacts"));
        }

        [Fact]
        public void ASyncCopiesTheFoldersContactsAndTheNextCarriesOverServerChanges()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();

            // After one sync both folders are groups in the address book, a contact carries its
            // photo, and the server state records an entry for a contact's id.
            Try(phone);
            string book = AddressBookShows(phone, "Group: QuabeRia - Alpha Contacts");
            Assert.Contains("Group: QuabeRia - Company Contacts", book);
            Assert.Contains("Anna Becker (photo 70 bytes)", book);
            Assert.Contains("\"eId\":\"CTeva05\"", server.Http.GetStringAsync(Admin + "state").Result);

            // Adds, renames and deletes one contact each on the server. After a second sync the
            // address book must reflect all three changes.
            Post(server, "folders/PFContacts/items", "{\"FirstName\":\"Zoe\",\"LastName\":\"New\"}");
            server.Http.PutAsync(Admin + "folders/PFContacts/items/CTben02", new StringContent("{\"LastName\":\"Carterson\"}")).Wait();
            server.Http.DeleteAsync(Admin + "folders/PFContacts/items/CTclara03").Wait();
            phone.Send("show");
            Try(phone);

            book = AddressBookShows(phone, "Zoe New");
            Assert.Contains("Ben Carterson", book);
            Assert.DoesNotContain("Clara Diaz", book);
        }

        [Fact]
        public void ASyncRunsAfterACancelWhileNoneRanAndAfterAFailedSync()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();
            // The profile reload on resume cancels native sync (no licence) while none runs.
            phone.Send("resume");
            // The 3 seconds let the cancel finish, after which a try must still succeed.
            Thread.Sleep(3000);
            Assert.Contains(">> try: Success", TryOnce(phone));

            // A failed folder load makes the try fail. Once the fault is cleared the next try must
            // succeed, so neither the cancel nor the failure leaves native sync stuck.
            Post(server, "fail?path=nativesync/getfolders&status=500");
            Assert.Contains(">> try: Failed", TryOnce(phone));
            Post(server, "fail?path=nativesync/getfolders&status=0");

            Assert.Contains(">> try: Success", TryOnce(phone));
        }

        [Fact]
        public void AFolderAddedAfterTheFirstSyncGetsItsOwnFirstSync()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();
            // The alpha folder starts with native sync off, so the first sync creates only the
            // company group. Turning the folder on must give it its own first sync, bringing its
            // contacts in.
            Post(server, "folders/PFAlphaContacts/nativesync?on=false");

            Try(phone);
            Assert.DoesNotContain("Alpha", AddressBookShows(phone, "Group: QuabeRia - Company Contacts"));
            Post(server, "folders/PFAlphaContacts/nativesync?on=true");
            phone.Send("show");
            Try(phone);

            Assert.Contains("Eva Fischer", AddressBookShows(phone, "Group: QuabeRia - Alpha Contacts"));
        }

        [Fact]
        public void TurningItOffAfterTheConfirmationErasesTheSyncedContacts()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();
            // A push naming a folder opens the page, and the try must turn the switch on.
            phone.Send("push ShowNativeSync {\"folder\":\"PFContacts\"}");
            phone.WaitFor("Page: Native Sync");
            Try(phone);
            phone.WaitFor("(switch) on");
            // The page's list is rebuilt (as after the push's reload): the old cell's switch is unbound.
            phone.Send("refresh");
            Thread.Sleep(3000);

            // The toggle asks for confirmation. Disable must empty the address book, set the
            // server's NativeSyncStatus to 2 and clear its item maps.
            phone.Send("try toggle (switch)");
            phone.WaitFor("Dialog: Please confirm");
            phone.Send("answer Disable");

            Assert.Contains("0 contact(s)", AddressBookShows(phone, "0 group(s)"));
            Assert.Contains("\"NativeSyncStatus\":2", server.Http.GetStringAsync(Admin + "state").Result);
            Assert.Contains("\"ItemMaps\":[]", server.Http.GetStringAsync(Admin + "state").Result);
        }

        [Fact]
        public void OnResumeTheSyncStopsAtTheLicenceOrErasesWhatTheServerRemoves()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();
            // The first sync leaves five contacts.
            Try(phone);
            AddressBookShows(phone, "5 contact(s)");

            // Without a licence, the resume's sync stops at the licence check, so the new contact
            // is not added and the count stays at 5.
            Post(server, "folders/PFContacts/items", "{\"FirstName\":\"Zoe\",\"LastName\":\"New\"}");
            phone.Send("resume");
            Thread.Sleep(3000);
            Assert.DoesNotContain("Zoe New", AddressBookShows(phone, "5 contact(s)"));

            // With the server's NativeSyncStatus at 3, a resume must erase the synced contacts and
            // leave the status at 2.
            Post(server, "user", "{\"NativeSyncStatus\":3}");
            phone.Send("resume");

            AddressBookShows(phone, "0 contact(s)");
            Assert.Contains("\"NativeSyncStatus\":2", server.Http.GetStringAsync(Admin + "state").Result);
        }

        [Fact]
        public void AChangedNativeSyncStatusWarnsOfTheDeniedContactsPermission()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server, new Dictionary<string, string> { ["PHONE_CONTACTS_PERMISSION"] = "denied" });
            phone.SignIn();
            phone.WaitFor("4 folders");
            // No warning shows after sign-in. A changed NativeSyncStatus found on resume must
            // bring it up while access is denied.
            Assert.DoesNotContain("grant access to your Contacts", phone.Output);

            Post(server, "user", "{\"NativeSyncStatus\":0}");
            phone.Send("resume");

            phone.WaitFor("grant access to your Contacts");
        }

        [Fact]
        public void ASyncStartedWhileTheServerAsksForRemovalNeitherSyncsNorTurnsItBackOn()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();
            Try(phone);
            AddressBookShows(phone, "5 contact(s)");

            // A contact is added and the status set to 3 before the try. The try must not add that
            // contact, and the server's status must not become 1.
            Post(server, "folders/PFContacts/items", "{\"FirstName\":\"Zoe\",\"LastName\":\"New\"}");
            Post(server, "user", "{\"NativeSyncStatus\":3}");
            Try(phone);

            Assert.DoesNotContain("Zoe New", AddressBookShows(phone, "contact(s)"));
            Assert.DoesNotContain("\"NativeSyncStatus\":1", server.Http.GetStringAsync(Admin + "state").Result);
        }

        [Fact]
        public void TurningItOnWithoutALicenceLeavesTheSwitchOffAndIdle()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();
            OpenNativeSyncPage(phone);
            phone.WaitFor("(switch) off");

            // Without a licence the toggle must leave the switch off, with no busy marker after 2
            // seconds.
            phone.Send("try toggle (switch)");
            Thread.Sleep(2000);

            Assert.Contains("(switch) off", phone.Screen);
            Assert.DoesNotContain("(busy)", phone.Screen);

            // The page's rebuilt switch takes a second try as it took the first.
            phone.Send("try toggle (switch)");
            Thread.Sleep(2000);

            Assert.Contains("(switch) off", phone.Screen);
            Assert.DoesNotContain("(busy)", phone.Screen);
        }

        [Fact]
        public void AFailedFolderReloadStopsTheLoadingIndicator()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();
            OpenNativeSyncPage(phone);
            phone.WaitFor("QuabeRia - Alpha Contacts");
            // The folder reload fails with 500 on refresh. After 3 seconds the page must show no
            // busy marker.
            Post(server, "fail?path=nativesync/getfolders&status=500");

            phone.Send("refresh");
            Thread.Sleep(3000);

            Assert.DoesNotContain("(busy)", phone.Screen);
        }

        [Fact]
        public void AContactDeletedOnThePhoneAndChangedOnTheServerIsReaddedAfterAFailedSave()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();
            Try(phone);
            AddressBookShows(phone, "5 contact(s)");

            // The contact is deleted on the phone and changed on the server, and the item map save
            // fails. That try's result is only waited for, not checked.
            phone.Send("contacts delete Ben Carter");
            server.Http.PutAsync(Admin + "folders/PFContacts/items/CTben02", new StringContent("{\"LastName\":\"Carterson\"}")).Wait();
            Post(server, "fail?path=nativesync/saveitemmap&status=500");
            phone.Send("try");
            phone.WaitFor(">> try: ", 60);
            Post(server, "fail?path=nativesync/saveitemmap&status=0");
            // Once the fault is cleared, a sync must re-add the contact with its new name,
            // bringing the count back to 5.
            Try(phone);

            Assert.Contains("Ben Carterson", AddressBookShows(phone, "5 contact(s)"));
        }
    }
}

/*
 * Checks sign-in, sign-out and session-ending paths end to end, plus two parsing helpers called
 * directly. The process tests steer the server through admin routes to refuse sign-in, revoke
 * tokens or fail a route with a chosen status, then read the phone's screens. The platform
 * variants differ in one way: on iOS a long press first shows a web page whose authorize link must
 * be tapped. AuthorizationResult.FromUri and Decoder.DecodeToken are tested in-process, without
 * starting a server.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using QuabeRia.Apps.Common.ViewModel.Soltenor;
using Xunit;

namespace QuabeRia.Tests
{
    public class SignInTests
    {
        [Fact]
        public void SigningInWithMicrosoftOpensThePublicFolders()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);

            phone.SignIn();

            Assert.Contains("Projects", phone.WaitFor("Projects"));
        }

        [Theory]
        [InlineData("iOS")]
        [InlineData("Android")]
        public void ALongPressSignsInThroughTheBrowser(string platform)
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server, platform);

            phone.WaitFor("(SignInPage)");
            phone.Send("long-press Sign In");
            // Only iOS shows the web page step; Android goes straight to the browser dialog.
            if (platform == "iOS")
            {
                phone.WaitFor("(WebPageX)");
                phone.Send("tap oauth2/v2.0/authorize");
            }
            phone.WaitFor("Dialog: Browser:");
            phone.Send("answer Continue");

            Assert.Contains("Page: All Public Folders", phone.WaitFor("Projects"));
        }

        [Fact]
        public void ARefusedSignInShowsTheErrorAndACancelledOneShowsNothing()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            // Refusal is switched on before the first tap, so that attempt must end on the sign-in
            // page showing the error code.
            server.Http.PostAsync("admin/signin/refuse?on=true", null).Result.EnsureSuccessStatusCode();

            phone.WaitFor("Page: Sign In");
            phone.Send("tap Sign In");
            phone.WaitFor("Dialog: Browser:");
            phone.Send("answer Continue");
            Assert.Contains("Page: Sign In", phone.WaitFor("AADSTS700016"));
            phone.Send("answer Ok");
            // The second attempt is cancelled at the browser. The 2-second sleep gives any late
            // dialog time to appear before the test asserts none did.
            phone.Send("tap Sign In");
            phone.WaitFor("Dialog: Browser:");
            phone.Send("answer Cancel");
            Thread.Sleep(2000);

            Assert.Contains("Page: Sign In", phone.Screen);
            Assert.DoesNotContain("Dialog:", phone.Screen);
        }

        [Fact]
        public void AStoredTokenOpensTheFoldersOnTheNextStart()
        {
            using var server = new ServerProcess();
            string dataFolder;
            using (var first = new PhoneProcess(server))
            {
                first.SignIn();
                dataFolder = first.DataFolder;
            }

            // No SignIn call: a stored token must skip the sign-in page. Checking Output rather
            // than Screen catches the page even if it was printed only briefly.
            using var second = new PhoneProcess(server, dataFolder: dataFolder);

            second.WaitFor("Page: All Public Folders");
            Assert.DoesNotContain("Page: Sign In", second.Output);
        }

        [Fact]
        public void SigningOutClearsTheTokensAndShowsTheSignInPage()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();
            phone.WaitFor("Up to date");

            // Tapping the sync status row offers the sign-out action.
            phone.Send("tap Up to date");
            phone.WaitFor("Sign out");
            phone.Send("tap Sign out");

            phone.WaitFor("Page: Sign In");
            // After sign-out, neither the token key nor the cached user may remain in the stored
            // preferences file.
            string stored = File.ReadAllText(Path.Combine(phone.DataFolder, "preferences.json"));
            Assert.DoesNotContain("accessToken", stored);
            Assert.DoesNotContain("CachedUser", stored);
        }

        [Fact]
        public void AnUnauthorizedReplyEndsTheSession()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            phone.SignIn();
            // Revoking makes the server reject the current token, so the next refresh gets an
            // unauthorized reply.
            server.Http.PostAsync("admin/tokens/revoke", null).Result.EnsureSuccessStatusCode();

            phone.Send("refresh");
            phone.WaitFor("Your session is expired");
            phone.Send("answer OK");

            phone.WaitFor("Page: Sign In");
        }

        [Fact]
        public void TheSignInPageOpensItsSidePagesAndTheErrorDetails()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);
            // The signin/o365 route fails with 500. The side-page taps come first, and the failure
            // is expected only after the browser step, where it offers Details.
            server.Http.PostAsync("admin/fail?path=signin/o365&status=500", null).Result.EnsureSuccessStatusCode();

            phone.WaitFor("Page: Sign In");
            phone.Send("tap Not using Office 365?");
            phone.WaitFor("(UnsupportedServerPage)");
            phone.Send("back");
            phone.WaitFor("Page: Sign In");
            phone.Send("tap Get the QuabeRia app");
            phone.WaitFor("(DownloadSoltenorPage)");
            phone.Send("back");
            phone.WaitFor("Page: Sign In");
            phone.Send("tap Sign In");
            phone.WaitFor("Dialog: Browser:");
            phone.Send("answer Continue");
            phone.WaitFor("answer with: Details");
            phone.Send("answer Details");
            Assert.Contains("500", phone.WaitFor("(HttpErrorDetails)"));
            phone.Send("tap Copy");

            // Copy puts the exception type and status on the clipboard, and the phone prints that
            // line.
            phone.WaitFor("Copied to the clipboard: RequestFailedException 500");
        }

        [Fact]
        public void AnErrorRedirectIsAProtocolErrorWithItsDescription()
        {
            // An error redirect must yield ProtocolError with no code. The description is
            // URL-decoded, with `%3A` becoming `:` and `+` becoming a space.
            var result = AuthorizationResult.FromUri("quabeRiaPFAppSigninCallback://auth?error=unauthorized_client&error_description=AADSTS700016%3A+not+found&state=s1");

            Assert.Equal(AuthorizationStatus.ProtocolError, result.Status);
            Assert.Null(result.Code);
            Assert.Equal("AADSTS700016: not found", result.ErrorDescription);
        }

        [Fact]
        public void TheDecoderFallsBackToTheUpnOfAnUnpaddedPayload()
        {
            // Builds an unpadded base64url payload by trimming trailing `=` and mapping `+` and
            // `/` to `-` and `_`. The decoder must undo both changes before reading the JSON.
            string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"upn\":\"a.b@example.com\",\"x\":\"??>\"}"))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');

            // The token has three dot-separated parts, the last one empty. The expected result is
            // the upn claim from the middle part.
            Assert.Equal("a.b@example.com", QuabeRia.Apps.Common.Pages.Soltenor.Decoder.DecodeToken("e30." + payload + "."));
        }

        [Fact]
        public void AFailedTokenExchangeShowsASignInErrorAndASecondTrySignsIn()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server, "Android");
            // The token endpoint fails with 503, so the failure appears only after the browser
            // step, during the exchange.
            server.Http.PostAsync("admin/fail?path=oauth2/v2.0/token&status=503", null).Result.EnsureSuccessStatusCode();

            phone.WaitFor("(SignInPage)");
            phone.Send("long-press Sign In");
            phone.WaitFor("Dialog: Browser:");
            phone.Send("answer Continue");

            Assert.Contains("(SignInPage)", phone.WaitFor("Oops! The error occurred"));
            // The failed exchange must be reported as a sign-in error, not as an expired session.
            Assert.DoesNotContain("Your session is expired", phone.Output);
            phone.Send("answer Ok");
            // Status 0 is set before the second try, which must then reach the folders.
            server.Http.PostAsync("admin/fail?path=oauth2/v2.0/token&status=0", null).Result.EnsureSuccessStatusCode();
            phone.Send("long-press Sign In");
            phone.WaitFor("Dialog: Browser:");
            phone.Send("answer Continue");

            Assert.Contains("Page: All Public Folders", phone.WaitFor("Projects"));
        }
    }
}

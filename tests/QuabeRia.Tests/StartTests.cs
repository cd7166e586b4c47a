/*
 * Checks that a fresh phone opens on the sign-in page with a Sign In button that also accepts a
 * long press.
 */
using Xunit;

namespace QuabeRia.Tests
{
    public class StartTests
    {
        [Fact]
        public void AFirstStartShowsTheSignInPage()
        {
            using var server = new ServerProcess();
            using var phone = new PhoneProcess(server);

            string screen = phone.WaitFor("Page: Sign In");

            Assert.Contains("(button) Sign In (long-press)", screen);
        }
    }
}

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
    }
}

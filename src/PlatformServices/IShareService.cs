/*
 * Declares file sharing and a browser authorization flow. Failures are reported through the
 * OnErrorOccured event, which carries an Exception.
 */
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.ViewModel.Soltenor;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.PlatformServices
{
    public delegate void ErrorOccured(System.Exception ex);

    public interface IShareService
    {
		event ErrorOccured OnErrorOccured;
        Task ShareFile(string path, ContentView view);
        /// <summary>
        /// Takes an untyped parent, the authorization and redirect URIs and a token, and returns an
        /// AuthorizationResult.
        /// </summary>
        Task<AuthorizationResult> Browser(object parent, string authorizationUri, string redirectUri, CancellationToken cancellationToken);
    }
}

/*
 * Declares sign-in events for back navigation, an error code and a received code. The back and
 * code handlers return a Task; the error handler returns void.
 */
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.PlatformServices
{
    public delegate Task OnBackReceivedDelegate();

    public delegate void OnErrorCodeReceivedDelegate(string errorCode);

    public delegate Task OnCodeReceivedDelegate(string code);

    public interface ISignInService
    {
        event OnBackReceivedDelegate OnBackReceived;

        event OnErrorCodeReceivedDelegate OnErrorCodeReceived;

        event OnCodeReceivedDelegate OnCodeReceived;
    }
}

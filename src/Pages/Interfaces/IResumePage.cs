/*
 * Application sleep and resume callbacks, forwarded to a page.
 */
namespace QuabeRia.Apps.Common.Pages.Interfaces
{
    public interface IResumePage
    {
        void OnSleep();
        void OnResume();
    }
}

/*
 * A single callback for a page being left through pop navigation.
 */
namespace QuabeRia.Apps.Common.Pages.Interfaces
{
    public interface IPopNavigationHandler
    {
        void OnLeaveView();
    }
}

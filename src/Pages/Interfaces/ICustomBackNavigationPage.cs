/*
 * A back-navigation contract: a stack count, a settable action bar update flag, and a back button
 * handler.
 */
namespace QuabeRia.Apps.Common.Pages.Interfaces
{
    public interface ICustomBackNavigationPage
    {
        int StackNavigationCount { get; }
        bool IsUpdateActionBar { get; set; }

        void BackButtonClicked();
    }
}

using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Pages.Interfaces
{
    /// <summary>
    /// A page contract that reacts to a chosen DisplayAction and shows alerts for a View.
    /// </summary>
    public interface IDisplayActionsPage
    {
        void DisplayActionClicked(DisplayAction displayAction);

        void ShowDisplayAlerts(View view);
    }
}

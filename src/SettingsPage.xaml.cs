/*
 * Shows the settings screen with its view model taken from the DI container, and passes appearing
 * and disappearing on to the embedded general settings view.
 */
using QuabeRia.Apps.Common.Pages.Base;
using QuabeRia.Apps.Common.ViewModel;

namespace QuabeRia.Apps.Common
{
    /// <summary>
    /// General settings plus the about information of SettingsViewModel, which comes from the
    /// container.
    /// </summary>
    public partial class SettingsPage : SettingsPageXaml
    {
        public SettingsPage()
        {
            InitializeComponent();
            BindingContext = DI.DIContainer.Shared.Resolve<SettingsViewModel>();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            generalSettingsView.OnAppearing();
            // The about information is reloaded each time the page appears, not only the first
            // time.
            ViewModel.LoadAboutInfoCommand.Execute(null);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            generalSettingsView.OnDisappearing();
        }
    }

    public abstract class SettingsPageXaml : ModelBoundContentPage<SettingsViewModel>
    {
    }
}

using QuabeRia.Apps.Common.Pages.Interfaces;
using QuabeRia.Apps.Common.ViewModel;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Pages.Base
{
    /// <summary>
    /// Page bound to a view model of type TViewModel. It drives the view model's lifecycle: Init on
    /// the first appearance, SubscribeEvents while shown, UnSubscribeEvents when hidden, and Sleep
    /// and Resume with the app.
    /// </summary>
    public abstract class ModelBoundContentPage<TViewModel> : ContentPage, IResumePage, IContentNavigationPage where TViewModel : BaseViewModel
    {
        protected ModelBoundContentPage()
        {
        }

        /// <summary>
        /// Read from BindingContext on every access, since it is set after construction or
        /// inherited.
        /// </summary>
        public TViewModel ViewModel => BindingContext as TViewModel;

        public App CurrentApp => App.CurrentApp;

        public Utils.SyncManager SyncManager => CurrentApp?.SyncManager;

        public int StackNavigationCount => Navigation.NavigationStack.Count;

        protected override void OnAppearing()
        {
            base.OnAppearing();
            StartViewModel(ViewModel);
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            var viewModel = ViewModel;
            if (viewModel != null && viewModel.IsSubscribed)
            {
                viewModel.UnSubscribeEvents();
            }
        }

        public virtual void OnSleep()
        {
            ViewModel?.Sleep();
        }

        /// <summary>
        /// Subscribes again when the view model's Sleep dropped its subscriptions.
        /// </summary>
        public virtual void OnResume()
        {
            var viewModel = ViewModel;
            if (viewModel == null) return;
            viewModel.Resume();
            StartViewModel(viewModel);
        }

        public virtual void PoppedNavigation(Page prevPage)
        {
        }

        public virtual void PushedNavigation(Page nextPage)
        {
        }

        public virtual void OnPushViewController()
        {
        }

        /// <summary>
        /// Some Init overrides subscribe themselves, so SubscribeEvents runs only when they did not.
        /// </summary>
        internal static void StartViewModel(BaseViewModel viewModel)
        {
            if (viewModel == null) return;
            if (!viewModel.IsInitialized) viewModel.Init();
            if (!viewModel.IsSubscribed) viewModel.SubscribeEvents();
        }
    }
}

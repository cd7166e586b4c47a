using QuabeRia.Apps.Common.Pages.Base;
using QuabeRia.Apps.Common.ViewModel;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Base
{
    /// <summary>
    /// View bound to a view model of type TViewModel, its own or inherited from the parent. The
    /// hosting page calls OnAppearing, OnDisappearing, Sleep and Resume, which drive the view
    /// model like ModelBoundContentPage does.
    /// </summary>
    public abstract class ModelBoundContentView<TViewModel> : ContentView where TViewModel : BaseViewModel
    {
        protected object _lock = new object();

        protected ModelBoundContentView()
        {
        }

        /// <summary>
        /// Null while no view model of this type is bound.
        /// </summary>
        public TViewModel ViewModel => BindingContext as TViewModel;

        public App CurrentApp => App.CurrentApp;

        public Utils.SyncManager SyncManager => CurrentApp?.SyncManager;

        public virtual void OnAppearing()
        {
            ModelBoundContentPage<TViewModel>.StartViewModel(ViewModel);
        }

        public virtual void OnDisappearing()
        {
            StopViewModel();
        }

        public virtual void Sleep()
        {
            ViewModel?.Sleep();
        }

        public virtual void Resume()
        {
            var viewModel = ViewModel;
            if (viewModel == null) return;
            viewModel.Resume();
            if (viewModel.IsInitialized) ModelBoundContentPage<TViewModel>.StartViewModel(viewModel);
        }

        /// <summary>
        /// Releases the view model's subscriptions when the view is discarded.
        /// </summary>
        public virtual void Clear()
        {
            StopViewModel();
        }

        private void StopViewModel()
        {
            var viewModel = ViewModel;
            if (viewModel != null && viewModel.IsSubscribed)
            {
                viewModel.UnSubscribeEvents();
            }
        }
    }
}

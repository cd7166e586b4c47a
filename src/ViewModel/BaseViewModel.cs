using QuabeRia.Apps.Common.Views;

namespace QuabeRia.Apps.Common.ViewModel
{
    /// <summary>
    /// Base of every view model. Pages and views also bind plain instances of it.
    /// </summary>
    public class BaseViewModel : CommandHandlerView
    {
        protected readonly object _lockObject = new object();

        private bool _isBusy = false;
        private bool _isPullToRefresh = false;
        private string _title;

        public BaseViewModel()
        {
        }

        public Utils.SyncManager SyncManager => CurrentApp?.SyncManager;

        public virtual bool IsBusy
        {
            get { return _isBusy; }
            set
            {
                _isBusy = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        public bool IsPullToRefresh
        {
            get { return _isPullToRefresh; }
            set
            {
                _isPullToRefresh = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        /// <summary>
        /// Busy with a load the user did not start by pulling the list.
        /// </summary>
        public bool IsLoading => IsBusy && !IsPullToRefresh;

        public string Title
        {
            get { return _title; }
            set
            {
                _title = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Re-reads derived state into the bound properties; subclasses raise their changes here.
        /// </summary>
        public virtual void UpdateControls()
        {
        }
    }
}

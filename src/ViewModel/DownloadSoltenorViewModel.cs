using Xamarin.Forms;

namespace QuabeRia.Apps.Common.ViewModel
{
    /// <summary>
    /// Notice that sends users of other servers to the store page of the app that serves them.
    /// </summary>
    public class DownloadSoltenorViewModel : BaseViewModel
    {
        private Command _openAppStoreCommand;

        public string Message1 { get; private set; }
        public string Message2 { get; private set; }

        /// <summary>
        /// Null on platforms without a store link.
        /// </summary>
        public string AppStoreLink { get; private set; }

        public Command OpenAppStoreCommand => _openAppStoreCommand ?? (_openAppStoreCommand = new Command(() =>
        {
            if (!string.IsNullOrEmpty(AppStoreLink)) Device.OpenUri(new System.Uri(AppStoreLink));
        }));

        DownloadSoltenorViewModel() { }

        public static DownloadSoltenorViewModel ForOffice365()
        {
            return new DownloadSoltenorViewModel()
            {
                Message1 = "This application only works with Microsoft Office 365.",
                Message2 = "To reach public folders on your organization's own Exchange Server, download our app from the store.",
                AppStoreLink = new SoltenorStoreLinkProvider().GetAppStoreLink()
            };
        }
    }
}

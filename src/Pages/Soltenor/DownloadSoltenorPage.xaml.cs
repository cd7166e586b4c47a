using System;
using QuabeRia.Apps.Common.ViewModel;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Pages.Soltenor
{
    /// <summary>
    /// Shows the text of its DownloadSoltenorViewModel and opens the app's store page.
    /// </summary>
    public partial class DownloadSoltenorPage : ContentPage
    {
        public DownloadSoltenorPage()
        {
            InitializeComponent();
        }

        private void StoreButton_Clicked(object sender, EventArgs e)
        {
            // Null on platforms without a store link.
            string link = new SoltenorStoreLinkProvider().GetAppStoreLink();
            if (link != null)
            {
                Device.OpenUri(new Uri(link));
            }
        }
    }
}

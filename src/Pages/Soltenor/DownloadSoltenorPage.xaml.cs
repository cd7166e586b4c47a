using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Pages.Soltenor
{
    /// <summary>
    /// Shows the text of its DownloadSoltenorViewModel and a button to the app's store page.
    /// </summary>
    public partial class DownloadSoltenorPage : ContentPage
    {
        public DownloadSoltenorPage()
        {
            InitializeComponent();
        }
    }
}

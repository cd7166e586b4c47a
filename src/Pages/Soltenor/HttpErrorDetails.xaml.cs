/*
 * Shows the full ToString text of an exception, with a toolbar item that copies it to the
 * clipboard. The exception must not be null, because its text is captured before the view is
 * built.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Pages.Soltenor
{
    public partial class HttpErrorDetails : ContentPage
    {
        private string _messageDetails;
        private Exception _ex = null;

        public HttpErrorDetails(Exception ex)
        {
            _ex = ex;
            _messageDetails = _ex.ToString();

            InitializeComponent();

            details.Text = _messageDetails;
        }


        private async void ToolbarItem_Clicked(object sender, EventArgs e)
        {
            await Clipboard.SetTextAsync(_messageDetails);
        }
    }
}

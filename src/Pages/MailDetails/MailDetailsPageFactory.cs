/*
 * Picks the mail details page for the running platform. Android gets the Android page and view
 * model, and every other platform gets the common page; each is built from the given folder and
 * mail.
 */
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.ViewModel.MailDetails;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Pages.MailDetails
{
    public class MailDetailsPageFactory
    {
        public static ContentPage CreatePage(Folder folder, MailModel mail)
        {
            if ( Device.RuntimePlatform == Device.Android)
            {
                return new MailDetailsPageAndroid(new MailDetailsViewModelAndroid(folder, mail));
            }
            else
            {
                return new MailDetailsPage(new MailDetailsViewModel(folder, mail));
            }
        }
    }
}

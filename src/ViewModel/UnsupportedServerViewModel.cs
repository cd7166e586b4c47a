/*
 * Supplies the two lines of text shown for an unsupported server type, with one factory method for
 * each target server kind. Because the constructor is private, instances come only from
 * ForOffice365 or ForExchange. The private setters keep the messages fixed after creation.
 */
using Xamarin.Essentials;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.ViewModel
{
    public class UnsupportedServerViewModel : BaseViewModel
    {
        public string Message1 { get; private set; }
        public string Message2 { get; private set; }

        UnsupportedServerViewModel() { }

        public static UnsupportedServerViewModel ForOffice365()
        {
            return new UnsupportedServerViewModel()
            {
                Message1 = "This application only works with Microsoft Office 365.",
                Message2 = "You will not be able to login to this app without Corporate or School Office 365 account."
            };
        }

        public static UnsupportedServerViewModel ForExchange()
        {
            return new UnsupportedServerViewModel()
            {
                Message1 = "This application only works with Microsoft Exchange Server (On-premise) and some 3rd party hosting providers.",
                Message2 = "You will not be able to login to this app without an account on your School or Corporate Exchange Server."
            };
        }
    }

}

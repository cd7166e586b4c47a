using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Pages.MailDetails
{
	[XamlFilePath("Pages/MailDetails/MailAttachmentView.xaml")]
	public partial class MailAttachmentView : ContentView
	{
		public MailAttachmentView()
		{
			// Builds this view's content from MailAttachmentView.xaml; before this call it is
			// empty.
			InitializeComponent();
		}
	}
}

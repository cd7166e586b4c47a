/*
 * Content view whose constructor loads its layout from XAML markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Pages.MailDetails
{
	public partial class MailAttachmentView : ContentView
	{
		public MailAttachmentView()
		{
			InitializeComponent();
		}
	}
}

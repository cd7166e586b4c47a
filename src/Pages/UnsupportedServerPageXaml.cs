using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Pages
{
	[XamlFilePath("Pages/UnsupportedServerPage.xaml")]
	public partial class UnsupportedServerPage : UnsupportedServerPageXaml
	{
		public UnsupportedServerPage()
		{
			// Loads the layout from UnsupportedServerPage.xaml; named elements stay null until
			// this runs.
			InitializeComponent();
		}
	}
}

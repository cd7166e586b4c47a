/*
 * Page bound to an UnsupportedServerViewModel, whose constructor loads its layout from XAML.
 */
using QuabeRia.Apps.Common.Pages.Base;
using QuabeRia.Apps.Common.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Pages
{
	public partial class UnsupportedServerPage : UnsupportedServerPageXaml
	{
		public UnsupportedServerPage()
		{
			InitializeComponent();
		}
	}

	/// <summary>
	/// Closes the generic base type, giving the XAML-backed page a non-generic class to derive
	/// from.
	/// </summary>
	public abstract class UnsupportedServerPageXaml : ModelBoundContentPage<UnsupportedServerViewModel> { }
}

/*
 * A Xamarin.Forms content view whose constructor loads its XAML-declared layout.
 */
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Settings
{
    public partial class NativeSyncFoldersEmptyView : ContentView
    {
        public NativeSyncFoldersEmptyView()
        {
            InitializeComponent();
        }
    }
}

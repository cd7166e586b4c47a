/*
 * Shows one folder title, and NativeSyncSettingsPage adds one per folder to its preview stack.
 */
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Settings
{
    public partial class NativeSyncFolderPreviewView : ContentView
    {
        public NativeSyncFolderPreviewView(string folderTitle)
        {
            InitializeComponent();
            titleLabel.Text = folderTitle;
        }
    }
}

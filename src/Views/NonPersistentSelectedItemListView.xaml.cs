/*
 * A recycling list view that clears its selection right after each pick, so no row stays
 * highlighted.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Views
{
    public partial class NonPersistentSelectedItemListView : ListView
    {
        public NonPersistentSelectedItemListView() : base(ListViewCachingStrategy.RecycleElement)
        {
            InitializeComponent();

            // Clearing the selection lets the same row be picked again.
            ItemSelected += (sender, e) => SelectedItem = null;
        }
    }
}

/*
 * A list view that keeps its cells and clears each selection as soon as it is made.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Views
{
    public partial class NonSelectedRetainListView : ListView
    {
        public NonSelectedRetainListView() : base(ListViewCachingStrategy.RetainElement)
        {
            InitializeComponent();

            ItemSelected += (sender, e) => SelectedItem = null;
        }
    }
}

/*
 * Content page with nothing beyond an empty constructor.
 */
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Controls
{
    public class SafariRenderView : ContentPage
    {
        public SafariRenderView()
        {
        }
    }
}

/*
 * Declares a ViewCell subclass that adds no behavior of its own.
 */
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views
{
    public class ViewCellNonSelected : ViewCell
    {
        public ViewCellNonSelected()
        {
        }
    }
}

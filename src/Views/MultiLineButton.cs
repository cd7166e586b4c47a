/*
 * Button subclass that adds no members of its own to Button.
 */
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views
{
    public class MultiLineButton : Button
    {
    }
}

/*
 * Declares a ContentView subclass that adds no members to its base.
 */
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views
{
    public class KeyboardView : ContentView
    {

    }

}

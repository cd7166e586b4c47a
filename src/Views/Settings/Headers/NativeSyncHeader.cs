using static QuabeRia.Apps.Common.Const;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Settings.Headers
{
    /// <summary>
    /// List header of the native sync page that explains why sync cannot be turned on.
    /// </summary>
    public abstract class NativeSyncHeader : ContentView
    {
        protected readonly StackLayout Stack;

        protected NativeSyncHeader(string text)
        {
            Stack = new StackLayout { Padding = new Thickness(15), Spacing = 10 };
            Stack.Children.Add(new Label { Text = text, TextColor = _Const.LISTVIEW_TEXT_COLOR });
            BackgroundColor = _Const.APP_VIEW_BACKGROUND_COLOR;
            Content = Stack;
        }
    }
}

/*
 * Keeps a few app-wide colors as static, writable fields parsed once when the type initializes.
 * Several hex values repeat ones in Const, so a palette change has to be made in both.
 */
using Xamarin.Forms;

namespace QuabeRia.Apps.Common
{
    public static class Constants
    {
        public static Color APP_MAIN_COLOR = Color.FromHex("#32BEA6");
        public static Color MESSAGE_LIST_SEARCH_TERM_COLOR = Color.FromHex("#5ACBB7");
        public static Color APP_LIGHT_GRAY = Color.FromHex("#8c8c8c");
        public static Color BORDER_STROKE = Color.FromHex("#dadade");

        public static Color LISTVIEW_BLACK_COLOR = Color.FromHex("#333333");
        public static Color LISTVIEW_SEPARATOR_COLOR = Color.FromHex("#dadade");
        public static Color LISTVIEW_SELECTED_COLOR = Color.FromHex("#f2f2f2");
    }
}

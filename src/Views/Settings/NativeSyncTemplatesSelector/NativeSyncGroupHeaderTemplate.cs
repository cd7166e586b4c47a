/*
 * Builds the header cell for each list group: a small label bound to the group's Title, on a stack
 * painted with the app's view background colour.
 */
using static QuabeRia.Apps.Common.Const;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Settings.NativeSyncTemplatesSelector
{
    public class NativeSyncGroupHeaderTemplate : DataTemplate
    {
        public static DataTemplate Template()
        {
            return new DataTemplate(() =>
            {
                var grouLabel = new Label
                {
                    Margin = new Thickness(15, 5, 0, 0),
                    FontSize = _Const.APP_SMALL_FONT_SIZE,
                    TextColor = _Const.LISTVIEW_TEXT_COLOR,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    HeightRequest = 30
                };
                grouLabel.SetBinding(Label.TextProperty, "Title");

                var containerStack = new StackLayout
                {
                    VerticalOptions = LayoutOptions.FillAndExpand,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    BackgroundColor = _Const.APP_VIEW_BACKGROUND_COLOR
                };

                containerStack.Children.Add(grouLabel);

                // The cell height matches the label's HeightRequest of 30, so the header row keeps
                // that size.
                return new ViewCell { View = containerStack, Height = 30 };
            });
        }
    }
}

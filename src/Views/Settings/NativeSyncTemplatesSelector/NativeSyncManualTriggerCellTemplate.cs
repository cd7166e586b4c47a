/*
 * Builds the list cell that lets the user start a sync by hand, with a fixed "Trigger Sync" title
 * on the left and, on the right, either a "Sync Now" button or a spinner in the same spot. The
 * item's IsBusy flag chooses between the two. A tap on the button runs the bound
 * TriggerSyncModel's SyncCommand.
 */
using static QuabeRia.Apps.Common.Const;
using QuabeRia.Apps.Common.Converters;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Settings.NativeSyncTemplatesSelector
{
    public class NativeSyncManualTriggerCellTemplate : DataTemplate
    {
        public static DataTemplate Template()
        {
            return new DataTemplate(() =>
            {
                // root container
                var rootStack = new StackLayout
                {
                    Padding = new Thickness(15, 15, 15, 15),
                    BackgroundColor = Color.White,
                    Orientation = StackOrientation.Horizontal,
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.FillAndExpand
                };

                // title
                var triggerLabel = new Label
                {
                    Text = "Trigger Sync",
                    TextColor = _Const.LISTVIEW_TEXT_COLOR,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center
                };

                // button || indicator
                var stack = new AbsoluteLayout
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };

                int indicatorHeight;
                int buttonWith;

                // Android gets a taller and wider button (40 by 120) than other platforms (30 by
                // 100). The value named indicatorHeight is used as the button's height.
                if (Device.RuntimePlatform == "Android")
                {
                    indicatorHeight = 40;
                    buttonWith = 120;
                }
                else
                {
                    indicatorHeight = 30;
                    buttonWith = 100;
                }

                // button
                var button = new Button
                {
                    HorizontalOptions = LayoutOptions.End,
                    VerticalOptions = LayoutOptions.Center,
                    BorderColor = _Const.NAVIGATION_BAR_BACK_COLOR,
                    CornerRadius = 4,
                    BorderWidth = 1,
                    HeightRequest = indicatorHeight,
                    WidthRequest = buttonWith,
                    TextColor = _Const.NAVIGATION_BAR_BACK_COLOR,
                    FontSize = _Const.APP_BIG_FONT_SIZE,
                    Text = "Sync Now",
                    BackgroundColor = Color.White
                };
                // At tap time the handler casts the cell's current BindingContext to
                // TriggerSyncModel, so items shown with this template must be of that type. A cell
                // with no context ignores the tap, and SyncCommand.Execute receives null as its
                // parameter.
                button.Clicked += (sender, e) =>
                {
                    if (button.BindingContext != null)
                    {
                        ((Models.NativeSync.TriggerSyncModel)button.BindingContext).SyncCommand.Execute(null);
                    }
                    else { /* Do nothing */}
                };
                // InverseBooleanConverter hides the button while IsBusy is true, and the indicator
                // below is shown only then, so one of the two appears at a time.
                button.SetBinding(VisualElement.IsVisibleProperty, "IsBusy", converter: new InverseBooleanConverter());

                // sync indicator
                var indicator = new ActivityIndicator
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand
                };
                indicator.SetBinding(ActivityIndicator.IsVisibleProperty, "IsBusy");
                indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");

                stack.Children.Add(button);
                stack.Children.Add(indicator);

                AbsoluteLayout.SetLayoutBounds(indicator, new Rectangle(0, 0, 1, 1));
                AbsoluteLayout.SetLayoutBounds(button, new Rectangle(0, 0, 1, 1));
                AbsoluteLayout.SetLayoutFlags(indicator, AbsoluteLayoutFlags.All);
                // Both views fill the whole AbsoluteLayout through proportional bounds, so the
                // spinner takes the button's place while IsBusy is true.
                AbsoluteLayout.SetLayoutFlags(button, AbsoluteLayoutFlags.All);

                rootStack.Children.Add(triggerLabel);
                rootStack.Children.Add(stack);

                return new ViewCell { View = rootStack };
            });
        }
    }
}

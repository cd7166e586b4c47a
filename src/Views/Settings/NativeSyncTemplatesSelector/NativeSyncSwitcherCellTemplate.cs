using QuabeRia.Apps.Common.Converters;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Settings.NativeSyncTemplatesSelector
{
    /// <summary>
    /// Builds the on/off row for native sync; the switch and the busy indicator share one spot and
    /// swap with IsBusy.
    /// </summary>
    public class NativeSyncSwitcherCellTemplate : DataTemplate
    {
        /// <summary>
        /// Shared by every switch cell, it keeps the last value passed to the callback so repeated
        /// toggles with the same value are ignored. A new cell starts with none passed.
        /// </summary>
        private static bool? lastForwardedValue;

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
                var switchLable = new Label
                {
                    Text = "Native Sync",
                    TextColor = Const._Const.LISTVIEW_TEXT_COLOR,
                    HorizontalOptions = LayoutOptions.StartAndExpand,
                    VerticalOptions = LayoutOptions.Center
                };

                // switcher || indicator
                var stack = new AbsoluteLayout
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center
                };

                // switch
                var switcher = new Switch
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.Center
                };
                // Removing before adding ensures the static handler is attached only once to this
                // switch.
                switcher.Toggled -= SyncSwitch_Toggled;
                switcher.Toggled += SyncSwitch_Toggled;
                // The value an earlier cell's switch passed says nothing of this one, which starts off.
                lastForwardedValue = null;
                switcher.SetBinding(VisualElement.IsVisibleProperty, "IsBusy", converter: new InverseBooleanConverter());
                // Setting IsToggled through the binding also raises Toggled, so a value from the
                // model can reach the callback too.
                switcher.SetBinding(Switch.IsToggledProperty, "IsEnabled");
                switcher.SetBinding(VisualElement.IsEnabledProperty, "IsAvailable");

                // sync indicator
                var indicator = new ActivityIndicator
                {
                    HorizontalOptions = LayoutOptions.EndAndExpand,
                    VerticalOptions = LayoutOptions.CenterAndExpand,
                    IsRunning = false
                };
                indicator.SetBinding(ActivityIndicator.IsVisibleProperty, "IsBusy");
                indicator.SetBinding(ActivityIndicator.IsRunningProperty, "IsBusy");

                stack.Children.Add(indicator);
                // The switch is added after the indicator so it is drawn on top of it.
                stack.Children.Add(switcher);

                AbsoluteLayout.SetLayoutBounds(indicator, new Rectangle(0, 0, 1, 1));
                AbsoluteLayout.SetLayoutBounds(switcher, new Rectangle(0, 0, 1, 1));
                AbsoluteLayout.SetLayoutFlags(indicator, AbsoluteLayoutFlags.All);
                AbsoluteLayout.SetLayoutFlags(switcher, AbsoluteLayoutFlags.All);

                rootStack.Children.Add(switchLable);
                rootStack.Children.Add(stack);

                return new ViewCell { View = rootStack };
            });
        }

        /// <summary>
        /// Forwards a toggle to the model only when the value differs from the last one forwarded,
        /// or none has been forwarded yet. An unbound switch (a discarded cell) is ignored and its
        /// value is not recorded.
        /// </summary>
        private static void SyncSwitch_Toggled(object sender, ToggledEventArgs e)
        {
            // The cast assumes the bound item is a SwitchModel.
            if (sender is Switch switcher && switcher.BindingContext != null)
            {
                if (lastForwardedValue != e.Value || !lastForwardedValue.HasValue)
                {
                    lastForwardedValue = e.Value;
                    ((Models.NativeSync.SwitchModel)switcher.BindingContext).OnToggleCallback(e.Value);
                }
            }
        }
    }
}

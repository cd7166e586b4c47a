/*
 * Puts a title label and a Switch in one horizontal row. Toggles are re-raised as Toggled, and
 * IsSwitched reads the switch's current state.
 */
using System;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Appointments
{
    /// <summary>
    /// A titled switch row of the appointment editor.
    /// </summary>
    public class SwitchElemView : ContentView
    {
        readonly Switch _switch;

        public event EventHandler<ToggledEventArgs> Toggled;

        public SwitchElemView(string title, bool isOn)
        {
            _switch = new Switch { IsToggled = isOn, VerticalOptions = LayoutOptions.Center };
            // The sender is replaced by this view, so handlers get the row rather than the inner
            // Switch.
            _switch.Toggled += (s, e) => Toggled?.Invoke(this, e);
            Content = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Padding = new Thickness(0, 5),
                Children =
                {
                    new Label { Text = title, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.FillAndExpand },
                    _switch
                }
            };
        }

        public bool IsSwitched => _switch.IsToggled;
    }
}

/*
 * Picker that re-measures itself whenever SelectedIndex changes, so its size can follow the newly
 * chosen item's text.
 */
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Controls
{
    public class ExtendedPicker : Picker
    {
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);

            if (propertyName == SelectedIndexProperty.PropertyName)
            {
                InvalidateMeasure();
            }
        }
    }
}

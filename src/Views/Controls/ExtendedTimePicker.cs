/*
 * Time picker that widens itself once, after the first layout pass with a finite, positive width,
 * by requesting that width plus WidthAdditional.
 */
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Controls
{
    public class ExtendedTimePicker : TimePicker
    {
        /// <summary>
        /// Defaults to zero, leaving the requested width equal to the measured one.
        /// </summary>
        public static readonly BindableProperty WidthAdditionalProperty = BindableProperty.Create(nameof(WidthAdditional), typeof(double), typeof(ExtendedDatePicker), 0d);

        public double WidthAdditional
        {
            get => (double)GetValue(WidthAdditionalProperty);
            set => SetValue(WidthAdditionalProperty, value);
        }

        private bool _isWidthCorrection;

        public ExtendedTimePicker()
        {
            Focused += ExtendedTimePicker_Focused;
            Unfocused += ExtendedTimePicker_Unfocused;
        }

        void ExtendedTimePicker_Focused(object sender, FocusEventArgs e)
        {
        }

        void ExtendedTimePicker_Unfocused(object sender, FocusEventArgs e)
        {
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Zero, negative and infinite widths are ignored, so the correction waits for a usable
            // measurement.
            if (Width > 0 && !double.IsInfinity(Width) && !double.IsPositiveInfinity(Width))
            {
                WidthCorrection();
            }
        }

        private void WidthCorrection()
        {
            // Runs only once. The new WidthRequest causes another layout pass, which would
            // otherwise add WidthAdditional again each time, for example 80, then 85, then 90 with
            // an extra 5.
            if (_isWidthCorrection) return;

            _isWidthCorrection = true;
            WidthRequest = Width + WidthAdditional;
        }
    }
}

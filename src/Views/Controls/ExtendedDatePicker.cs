/*
 * Date picker that widens itself once by a bindable extra amount. After the first layout pass that
 * yields a finite, positive width, it requests that width plus WidthAdditional.
 */
using System;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Controls
{
    public class ExtendedDatePicker : DatePicker
    {
        /// <summary>
        /// Defaults to zero, so when unset the request equals the measured width.
        /// </summary>
        public static readonly BindableProperty WidthAdditionalProperty = BindableProperty.Create(nameof(WidthAdditional), typeof(double), typeof(ExtendedDatePicker), 0d);

        public double WidthAdditional
        {
            get => (double)GetValue(WidthAdditionalProperty);
            set => SetValue(WidthAdditionalProperty, value);
        }

        DateTime _focusChangedLast = DateTime.Now;

        private bool _isWidthCorrection;

        public ExtendedDatePicker()
        {
            Focused += ExtendedDatePicker_Focused;
            Unfocused += ExtendedDatePicker_Unfocused;
        }

        void ExtendedDatePicker_Focused(object sender, FocusEventArgs e)
        {
        }

        void ExtendedDatePicker_Unfocused(object sender, FocusEventArgs e)
        {
        }

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);

            // Only a finite, positive measured width is used as the base for the request.
            if (Width > 0 && !double.IsInfinity(Width) && !double.IsPositiveInfinity(Width))
            {
                WidthCorrection();
            }
        }

        private void WidthCorrection()
        {
            // The flag is never reset, so the correction runs once. Setting WidthRequest triggers
            // another layout pass, and without this guard each pass would grow the width again:
            // with WidthAdditional 10, a width of 100 would become 110, then 120.
            if (_isWidthCorrection) return;

            _isWidthCorrection = true;
            WidthRequest = Width + WidthAdditional;
        }
    }
}

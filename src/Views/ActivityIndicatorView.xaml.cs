/*
 * Wraps an activity indicator in a reusable view whose scale and container size are bindable
 * properties. Changes to these properties and to the view's own visibility are pushed onto the
 * named XAML elements from the property-change override, so the spinner runs while the view is
 * visible.
 */
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Views
{
    public partial class ActivityIndicatorView : ContentView
    {
        /// <summary>
        /// Scale of the inner indicator; the constructor copies the 1.5 default in itself, since a
        /// default value raises no change notification.
        /// </summary>
        public static readonly BindableProperty ScaleIndicatorProperty = BindableProperty.Create(nameof(ScaleIndicator), typeof(double), typeof(double), defaultValue: 1.5, defaultBindingMode: BindingMode.OneWay);
        /// <summary>
        /// Height and width go to the indicator's container element, not to the indicator, when
        /// either value changes.
        /// </summary>
        public static readonly BindableProperty HeightIndicatorProperty = BindableProperty.Create(nameof(HeightIndicator), typeof(double), typeof(double), defaultValue: 32.0, defaultBindingMode: BindingMode.OneWay);
        public static readonly BindableProperty WidthIndicatorProperty = BindableProperty.Create(nameof(WidthIndicator), typeof(double), typeof(double), defaultValue: 32.0, defaultBindingMode: BindingMode.OneWay);

        public double ScaleIndicator{
            get => (double)GetValue(ScaleIndicatorProperty);
            set => SetValue(ScaleIndicatorProperty, value);
        } 
        public double HeightIndicator
        {
            get => (double)GetValue(HeightIndicatorProperty);
            set => SetValue(HeightIndicatorProperty, value);
        }

        public double WidthIndicator
        {
            get => (double)GetValue(WidthIndicatorProperty);
            set => SetValue(WidthIndicatorProperty, value);
        } 

        public ActivityIndicatorView()
        {
            InitializeComponent();
            // Copies the current scale, normally the 1.5 default, because the override below
            // reacts only to later changes.
            activityIndicator.Scale = ScaleIndicator;
        }

        protected override void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == nameof(ScaleIndicator))
                activityIndicator.Scale = ScaleIndicator;
            else if (propertyName == nameof(IsVisible))
            {
                // Hiding the view stops the animation and showing it restarts it.
                if (!IsVisible)
                    activityIndicator.IsRunning = false;
                else
                    activityIndicator.IsRunning = true;
            }
            else if (propertyName == nameof(HeightIndicator))
            {
                ctnrIndicator.HeightRequest = HeightIndicator;
            }
            else if (propertyName == nameof(WidthIndicator))
            {
                ctnrIndicator.WidthRequest = WidthIndicator;
            }
        }
    }
}

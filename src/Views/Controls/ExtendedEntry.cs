/*
 * Entry with a bindable HasBorder flag that defaults to true. The class only stores the value and
 * draws nothing itself.
 */
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Controls
{
    public class ExtendedEntry : Entry
    {
        #region Dependency Properties

        public static readonly BindableProperty HasBorderProperty = BindableProperty.Create(nameof(HasBorder), typeof(bool), typeof(ExtendedEntry), true);
        public bool HasBorder
        {
            get { return (bool)GetValue(HasBorderProperty); }
            set { SetValue(HasBorderProperty, value); }
        }

        #endregion
    }
}

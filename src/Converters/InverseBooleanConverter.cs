using System;
using System.Globalization;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Converters
{
    /// <summary>
    /// Negates a bool in both directions; a non-bool value counts as false.
    /// </summary>
    public class InverseBooleanConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return !(value is bool b && b);
        }
    }
}

/*
 * Turns a hex color string from a binding into a Xamarin.Forms Color through Color.FromHex; the
 * conversion runs one way only.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Converters
{
    public class HexToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var hexValue = value as string;

            try
            {
                return Color.FromHex(hexValue);
            }
            catch
            {
                // Any exception from FromHex, including a value that is not a string and so
                // reaches it as null, yields Transparent instead of breaking the binding.
                return Color.Transparent;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Converting back is not supported and hands null to the binding.
            return null;
        }
    }
}

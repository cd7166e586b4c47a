/*
 * Shows a bound User's native sync state as the text "On" or "Off"; the conversion runs one way
 * only.
 */
using System;
using System.Globalization;
using QuabeRia.Apps.Common.Models;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Converters
{
    public class NativeSyncStatusConverter : IValueConverter
    {
        public string TrueObject { get; set; }
        public string FalseObject { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value passes the cast and ends as "Off", but a non-null value of another type
            // throws InvalidCastException.
            User user = (User)value;

            // Only the Enabled status gives "On"; every other status, or no user, gives "Off".
            return (user != null && user.NativeSyncStatus == NativeSyncStatus.Enabled) ? "On" : "Off";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Two-way bindings through this converter throw when the target writes back.
            throw new NotSupportedException();
        }
    }
}

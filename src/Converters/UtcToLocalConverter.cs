/*
 * Turns a UTC DateTime or ISO-style UTC string into local time and formats it, using the app-wide
 * 24-hour clock setting for the short time formats.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Converters
{
    public class UtcToLocalConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Values of any other type, and null, fall back to the current time.
            DateTime inDateTime = DateTime.Now;

            if (value is DateTime)
            {
                inDateTime = (DateTime)value;
            }
            else if (value is string)
            {
                try
                {
                    // The trailing Z with AdjustToUniversal yields a Utc-kind value, so
                    // ToLocalTime below shifts it by the device offset.
                    inDateTime = DateTime.ParseExact(value as string, "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                }
                catch
                {
                    // Now is already Local-kind, so ToLocalTime leaves it unchanged.
                    inDateTime = DateTime.Now;
                }
            }

            var localDateTime = inDateTime.ToLocalTime();

            if (parameter is string)
            {
                var dateTimeFormat = (string)parameter;
                // Both short time formats defer to the setting, so a binding asking for "HH:mm"
                // still shows 12-hour time when 24-hour time is off.
                if ((dateTimeFormat == "t") || (dateTimeFormat == "HH:mm"))
                {
                    return SettingsApp.Settings.IsUse24HourClock ? localDateTime.ToString("HH:mm") : localDateTime.ToString("t");
                }

                return localDateTime.ToString(dateTimeFormat);
            }

            // With no string parameter the current culture's default date and time pattern is
            // used.
            return localDateTime.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }

        #endregion
    }
}

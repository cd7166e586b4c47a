/*
 * Binding converter that turns a bool into a background colour: half-transparent silver when true,
 * transparent when false. Any non-bool value throws, and converting back is not supported.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Pages.MailDetails
{
    public class MailAttachmentBackgroundColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is bool)
            {
                var isHovered = (bool) value;
                return isHovered ? Color.Silver.MultiplyAlpha(0.5) : Color.Transparent;
            }

            throw new ArgumentException(@"Value should be a bool");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
    }
}

/*
 * A one-way binding converter that yields true only when the CalendarViewMode is MonthView;
 * converting back is not supported.
 */
using System;
using System.Globalization;
using Xamarin.Forms;
using QuabeRia.Apps.Common.Models.Appointments;

namespace QuabeRia.Apps.Common.Pages.Appointments.Calendar
{
    public class ApptListVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // value must be a CalendarViewMode; a null or another type makes the cast throw.
            return (CalendarViewMode)value == CalendarViewMode.MonthView;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

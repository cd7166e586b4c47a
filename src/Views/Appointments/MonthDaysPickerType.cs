/*
 * Chooses whether the appointment picker works with days or with months.
 */
namespace QuabeRia.Apps.Common.Views.Appointments
{
    public enum MonthDaysPickerType
    {
        Days, Months
    }
}

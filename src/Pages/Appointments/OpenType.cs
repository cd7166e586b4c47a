/*
 * How an appointment page is opened: New, Occurrence or Serie.
 */
namespace QuabeRia.Apps.Common.Pages.Appointments
{
    public enum OpenType
    {
        New,
        Occurrence,
        Serie
    }
}

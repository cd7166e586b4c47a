/*
 * The data views a page can show: subfolders, contacts, calendar or mail.
 */
namespace QuabeRia.Apps.Common.Models.Enums
{
    public enum ViewDataPage
    {
        ViewSubfolders,
        ViewContacts,
        ViewCalendar,
        ViewMail
    }
}

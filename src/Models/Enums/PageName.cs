/*
 * Names of the app's main pages, from sign-in to calendar.
 */
namespace QuabeRia.Apps.Common.Models.Enums
{
    public enum PageName
    {
        SignInPage,
        MainPage,
        PublicFolders,
        Calendar
    }
}

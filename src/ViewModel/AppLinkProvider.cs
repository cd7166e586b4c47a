namespace QuabeRia.Apps.Common.ViewModel
{
    /// <summary>
    /// Gives the store link used to send users to the app's store page.
    /// </summary>
    public interface AppLinkProvider
    {
        string GetAppStoreLink();
    }
}

/*
 * Lets shared code ask the main activity to refresh its action bar.
 */
namespace QuabeRia.Apps.Common.PlatformServices
{
    public interface IMainActivity
    {
        void UpdateActionBar();
    }
}

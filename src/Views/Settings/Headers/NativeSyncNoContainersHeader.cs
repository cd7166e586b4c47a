/*
 * The base header with fixed text saying the device has no contacts account to sync into.
 */
namespace QuabeRia.Apps.Common.Views.Settings.Headers
{
    public class NativeSyncNoContainersHeader : NativeSyncHeader
    {
        public NativeSyncNoContainersHeader() : base("There is no contacts account on this device that folder contacts can be synced to.")
        {
        }
    }
}

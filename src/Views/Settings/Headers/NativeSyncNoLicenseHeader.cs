/*
 * The base header with fixed text telling the user that native sync needs a license.
 */
namespace QuabeRia.Apps.Common.Views.Settings.Headers
{
    public class NativeSyncNoLicenseHeader : NativeSyncHeader
    {
        public NativeSyncNoLicenseHeader() : base("Native sync needs a QuabeRia license. Please contact your administrator.")
        {
        }
    }
}

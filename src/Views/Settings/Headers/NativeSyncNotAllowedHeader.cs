/*
 * The base header with fixed text saying that native sync is disabled for this account.
 */
namespace QuabeRia.Apps.Common.Views.Settings.Headers
{
    public class NativeSyncNotAllowedHeader : NativeSyncHeader
    {
        public NativeSyncNotAllowedHeader() : base("Native sync is not allowed for your account. Please contact your administrator.")
        {
        }
    }
}

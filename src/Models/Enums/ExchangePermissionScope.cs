/*
 * Permission scopes, ranging from None through Owned to All.
 */
namespace QuabeRia.Apps.Common.Models.Enums
{
    public enum ExchangePermissionScope
    {
        None,
        Owned,
        All
    }
}

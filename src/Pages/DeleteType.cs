/*
 * Delete scopes: a single item, one occurrence, or the master.
 */
namespace QuabeRia.Apps.Common.Pages
{
    public enum DeleteType
    {
        Single,
        Occurrence,
        Master
    }
}

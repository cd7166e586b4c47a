/*
 * The kinds of UI element a details field can be shown with.
 */
namespace QuabeRia.Apps.Common.Models.Enums
{
    public enum DetailsFieldElem
    {
        Entry,
        Editor,
        Date,
        View,
        OnDateChoose,
        DateTime,
        ListItem
    }
}

/*
 * Receives the new search text each time it changes.
 */
namespace QuabeRia.Apps.Common.Pages.Interfaces
{
    public interface ISearchPage
    {
        void SearchTextChanged(string text);
    }
}

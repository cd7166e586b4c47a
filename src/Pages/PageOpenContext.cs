using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Pages
{
    /// <summary>
    /// Where a page was opened from: public folders or subfolders.
    /// </summary>
    public enum PageOpenContext
    {
        FromPublicFolders,
        FromSubfolders
    }
}

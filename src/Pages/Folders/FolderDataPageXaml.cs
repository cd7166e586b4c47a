/*
 * Non-generic abstract base that fixes the page's view model type to FolderDataViewModel through
 * ModelBoundContentPage.
 */
using QuabeRia.Apps.Common.Pages.Base;
using QuabeRia.Apps.Common.ViewModel;

namespace QuabeRia.Apps.Common.Pages.Folders
{
#pragma warning disable XF0001 // Omit redundant StaticResource markup extensions
    public abstract class FolderDataPageXaml : ModelBoundContentPage<FolderDataViewModel>
#pragma warning restore XF0001 // Omit redundant StaticResource markup extensions
    {
    }
}

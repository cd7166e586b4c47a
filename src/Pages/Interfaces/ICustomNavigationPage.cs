using System.Collections.Generic;
using QuabeRia.Apps.Common.ViewModel;

namespace QuabeRia.Apps.Common.Pages.Interfaces
{
    /// <summary>
    /// Extends back navigation with a Stack of FolderPathData, so the last folder pushed is the
    /// first popped.
    /// </summary>
    public interface ICustomNavigationPage : ICustomBackNavigationPage
    {
        Stack<FolderPathData> StackFoldersPath { get; }
    }
}

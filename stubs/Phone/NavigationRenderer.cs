// Stand-in for the iOS navigation renderer and the Android main activity that the platform
// heads hand to the app.
using System;
using System.Collections.Generic;
using System.Linq;
using QuabeRia.Apps.Common.Pages.Interfaces;
using QuabeRia.Apps.Common.PlatformServices;
using Xamarin.Forms;

namespace QuabeRia.Phone
{
    public class NavigationRenderer : ICustomNavigationRenderer
    {
        /// <summary>The navigation bar's search bar, shown on SearchPage while it is the current page.</summary>
        public SearchBar SearchBar { get; } = new SearchBar { Placeholder = "Search" };
        public Button SearchCancel { get; } = new Button { Text = "Cancel" };
        public Page SearchPage { get; private set; }

        public NavigationRenderer()
        {
            SearchBar.TextChanged += (sender, e) => (SearchPage as ISearchPage)?.SearchTextChanged(e.NewTextValue);
            SearchCancel.Clicked += (sender, e) => CancelSearchBar();
            MessagingCenter.Subscribe<QuabeRia.Apps.Common.Pages.Folders.FolderDataPage>(this, QuabeRia.Apps.Common.Pages.Folders.FolderDataPage.ForcedExitSearchMode, page => CancelSearchBar());
        }

        public void OnAppearing()
        {
        }

        public void OnDisappearing()
        {
        }

        /// <summary>The search toolbar item of an ISearchPage opens the search bar.</summary>
        public void UpdateToolbar()
        {
            IEnumerable<Page> pages = Application.Current?.MainPage?.Navigation.NavigationStack ?? Enumerable.Empty<Page>();
            foreach (ToolbarItem item in pages.SelectMany(p => p.ToolbarItems).Where(i => i.Text == "searchItem"))
            {
                item.Clicked -= SearchItem_Clicked;
                item.Clicked += SearchItem_Clicked;
            }
        }

        private void SearchItem_Clicked(object sender, EventArgs e)
        {
            if (((ToolbarItem)sender).Parent is ISearchPage)
                SearchPage = (Page)((ToolbarItem)sender).Parent;
        }

        public void UpdateBackButtonTitle(string title)
        {
        }

        public void UpdateSearchBarVisibility()
        {
        }

        public void HideSearchKeyboard()
        {
        }

        public void CancelSearchBar()
        {
            SearchBar.Text = "";
            SearchPage = null;
        }

        /// <summary>The renderer's action sheet: one button per enabled action, and Cancel.</summary>
        public void ShowDisplayAlerts(List<DisplayAction> displayActionsList, Action<DisplayAction> actionHandler, View view)
        {
            List<DisplayAction> actions = displayActionsList.Where(a => !a.IsDisabled).ToList();
            Screen.ShowDialog("Actions", actions.Select(a => a.Title).Concat(new[] { "Cancel" }).ToList(),
                choice => actionHandler(actions.FirstOrDefault(a => a.Title == choice)));
        }

        public void PresentViewControllerCustom(object viewControllerToPresent, bool animated, Action completionHandler) =>
            completionHandler?.Invoke();

        /// <summary>
        /// No view controller is pushed or popped here; the push and pop calls do nothing.
        /// </summary>
        public void PushViewControllerCustom(object viewControllerToPush, bool animated)
        {
        }

        public void PopToViewControllerCustom(object viewControllerToPush, bool animated)
        {
        }
    }

    public class MainActivity : IMainActivity
    {
        public void UpdateActionBar()
        {
        }
    }
}

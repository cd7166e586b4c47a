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
        public void OnAppearing()
        {
        }

        public void OnDisappearing()
        {
        }

        public void UpdateToolbar()
        {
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
        }

        /// <summary>The renderer's action sheet: one button per enabled action, and Cancel.</summary>
        public void ShowDisplayAlerts(List<DisplayAction> _displayActionsList, Action<DisplayAction> actionHandler, View view)
        {
            List<DisplayAction> actions = _displayActionsList.Where(a => !a.IsDisabled).ToList();
            Screen.ShowDialog("Actions", actions.Select(a => a.Title).Concat(new[] { "Cancel" }).ToList(),
                choice => actionHandler(actions.FirstOrDefault(a => a.Title == choice)));
        }

        public void PresentViewControllerCustom(object viewControllerToPresent, bool animated, Action completionHandler) =>
            completionHandler?.Invoke();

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

/*
 * Declares the hooks a platform navigation renderer provides to shared code. These cover appearing
 * and disappearing, toolbar and back title updates, search bar control, action alerts, and
 * presenting, pushing or popping view controllers.
 */
using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Pages.Interfaces
{
    public interface ICustomNavigationRenderer
    {
        void OnAppearing();

        void OnDisappearing();

        void UpdateToolbar();

        void UpdateBackButtonTitle(string title);

        void UpdateSearchBarVisibility();

        void HideSearchKeyboard();

        void CancelSearchBar();

        /// <summary>
        /// Takes the list of actions, an Action&lt;DisplayAction&gt; handler and the View the
        /// alerts relate to.
        /// </summary>
        void ShowDisplayAlerts(List<DisplayAction> displayActionsList, Action<DisplayAction> actionHandler, View view);

        /// <summary>
        /// The controllers are typed as object, so this interface names no platform controller
        /// type. The completion handler runs under the implementation's control.
        /// </summary>
        void PresentViewControllerCustom(object viewControllerToPresent, bool animated, Action completionHandler);

        void PushViewControllerCustom(object viewControllerToPush, bool animated);

        void PopToViewControllerCustom(object viewControllerToPush, bool animated);
    }
}

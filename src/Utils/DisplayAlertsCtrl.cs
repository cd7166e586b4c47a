/*
 * Shows a list of actions and passes the chosen one to a handler. iOS delegates to a custom
 * navigation renderer, Android uses a Xamarin.Forms action sheet, and other platforms show
 * nothing.
 */
using QuabeRia.Apps.Common.Pages.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Utils
{
    public class DisplayAlertsCtrl
    {        
        /// <summary>
        /// async void, so callers cannot await it and failures are caught and logged here. Returns
        /// silently when the list or the handler is null.
        /// </summary>
        public static async void Show(Page page, List<DisplayAction> DisplayActionsList, Action<DisplayAction> actionHandler, View view = null)
        {
            try
            {
                if (DisplayActionsList == null || actionHandler == null) return;

                if (Device.RuntimePlatform == Device.iOS)
                {
                    if (App.CustomNavigationRenderer != null)
                    {
                        App.CustomNavigationRenderer.ShowDisplayAlerts(DisplayActionsList, actionHandler, view);
                    }
                }
                else if (Device.RuntimePlatform == Device.Android)
                {
                    if (page != null)
                    {
                        // Disabled actions are hidden; if none remain, no sheet appears and the
                        // handler is not called.
                        var buttons =
                            DisplayActionsList.Where(x => !x.IsDisabled).Select(x => x.Title).ToArray();
                        if (buttons.Length > 0)
                        {
                            var actionTitle = await page.DisplayActionSheet(null, "Cancel", null, buttons);
                            // Matched by title, with the first action winning on duplicates.
                            // Cancel, or any other unmatched result, passes null to the handler.
                            var displayActionActive =
                                DisplayActionsList.Where(actionItem => actionItem.Title == actionTitle).
                                    FirstOrDefault();
                            actionHandler(displayActionActive);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, isCrash: false);
            }
        }
    }
}

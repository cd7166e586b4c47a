/*
 * Binds NativeSyncSettingsPageViewModel to a list view whose rows come from a template selector
 * and whose footer previews the folders to sync. The constructor wires the templates and a
 * pull-to-refresh command that shows a loading indicator and asks the view model to load folders.
 * It also sets the OnFoldersLoaded callback that fills the preview stack, then runs the refresh
 * once. The view model requests the account picker and the disable confirmation through delegate
 * properties that are set only while the page is visible. Changes to six view-model properties
 * rebuild the header, footer and refresh state on the main thread.
 */
using System.Collections.Generic;
using System.Linq;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Pages.Base;
using static QuabeRia.Apps.Common.Const;
using QuabeRia.Apps.Common.Views.Settings.Headers;
using QuabeRia.Apps.Common.Views.Settings.NativeSyncTemplatesSelector;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.ViewModel;

namespace QuabeRia.Apps.Common.Views.Settings
{
    public partial class NativeSyncSettingsPage : NativeSyncSettingsPageXaml
    {
        /// <summary>
        /// These flags stop a second action sheet or alert from opening while one is already
        /// showing, if the view model asks again.
        /// </summary>
        private bool isContainerSelectionShown;
        private bool isDisablingConfirmationShown;

        public NativeSyncSettingsPage(NativeSyncSettingsPageViewModel viewModel)
        {
            // Assigned before InitializeComponent, so bindings declared in XAML have the view
            // model from the start.
            BindingContext = viewModel;
            InitializeComponent();

            Title = "Native Sync";
            BackgroundColor = _Const.APP_VIEW_BACKGROUND_COLOR;

            BindWithViewModel();
        }

        private void BindWithViewModel()
        {
            // Each row is drawn with one of four cell templates, chosen by the selector.
            listView.ItemTemplate = new NativeSyncTemplateSelector
            {
                SwitcherCell = NativeSyncSwitcherCellTemplate.Template(),
                FolderSyncInfoCell = NativeSyncFolderSyncInfoCellTemplate.Template(),
                ManualTriggerCell = NativeSyncManualTriggerCellTemplate.Template(),
                ContainerInfoCell = NativeSyncContainerInfoCellTemplate.Template()
            };

            // The command clears the preview stack and shows the loading indicator. It then awaits
            // the load and finally stops the pull-to-refresh spinner. The folders themselves
            // arrive through OnFoldersLoaded, not as a return value.
            Command refreshFoldersCommand = new Command(async () =>
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    foldersPreviewsStack.Children.Clear();
                    foldersPreviewsStack.Children.Add(foldersLoadingIndicator);
                });

                await ViewModel.LoadFoldersToSync();

                Device.BeginInvokeOnMainThread(() =>
                {
                    // Called after every load, including the first one started from code, so the
                    // refresh indicator is always ended.
                    listView.EndRefresh();
                });
            });
            listView.RefreshCommand = refreshFoldersCommand;

            ObserveNativeSyncEnabledValue();

            // The callback can be invoked off the UI thread; the stack is therefore rebuilt inside
            // BeginInvokeOnMainThread.
            ViewModel.OnFoldersLoaded = folders =>
            {
                // A null result leaves the stack as it is, so the loading indicator stays visible.
                if (folders == null)
                {
                    return;
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    foldersPreviewsStack.Children.Clear();

                    // An empty collection shows a dedicated empty view instead of an empty stack.
                    if (!folders.Any())
                    {
                        foldersPreviewsStack.Children.Add(new NativeSyncFoldersEmptyView());
                    }
                    else
                    {
                        foreach (Folder folder in folders)
                        {
                            foldersPreviewsStack.Children.Add(new NativeSyncFolderPreviewView(folder.DisplayName));
                        }
                    }
                });
            };

            listView.GroupHeaderTemplate = NativeSyncGroupHeaderTemplate.Template();

            // The first load runs only after OnFoldersLoaded is assigned, so its result is not
            // lost.
            refreshFoldersCommand.Execute(null);
        }

        private void ObserveNativeSyncEnabledValue()
        {
            // Sets the initial header and footer before any property change arrives.
            UpdateListViewState();

            ViewModel.PropertyChanged += (sender, e) =>
            {
                // Only changes to these six properties trigger an update; any other property name
                // is ignored.
                var updateViewProperties = new List<string>
                {
                    nameof(ViewModel.HasPermission),
                    nameof(ViewModel.HasLicense),
                    nameof(ViewModel.IsNativeSyncEnabled),
                    nameof(ViewModel.IsNativeSyncDeletionInProgress),
                    nameof(ViewModel.HasContainers),
                    nameof(ViewModel.IsNativeSyncAllowed)
                };

                if (updateViewProperties.Contains(e.PropertyName))
                {
                    Device.BeginInvokeOnMainThread(UpdateListViewState);
                }
            };
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // These delegates are set only while the page is visible and cleared in
            // OnDisappearing, so the view model cannot open dialogs on a hidden page.
            ViewModel.ShowContainerSelection = ViewModel_ShowContainerSelection;
            ViewModel.ShowDisablingConfirmation = ViewModel_ShowDisablingConfirmation;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            ViewModel.ShowContainerSelection = null;
            ViewModel.ShowDisablingConfirmation = null;
        }

        private void ViewModel_ShowContainerSelection(IReadOnlyList<Container> availableContainers)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (isContainerSelectionShown)
                {
                    return;
                }
                isContainerSelectionShown = true;

                var items = availableContainers.Select(x => x.VerboseName()).ToArray();
                // A null or empty result skips saving. Any other text is mapped back to the first
                // container with that verbose name, or to null when none matches.
                var selectedName = await DisplayActionSheet("Select account to sync", "Cancel", null, items);

                isContainerSelectionShown = false;
                
                if (!string.IsNullOrEmpty(selectedName))
                {
                    var selectedContainer = availableContainers.Where(x=>x.VerboseName() == selectedName).FirstOrDefault();
                    ViewModel.SaveSelectedContainerCommand.Execute(selectedContainer);
                }
            });
        }

        private void ViewModel_ShowDisablingConfirmation()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (isDisablingConfirmationShown)
                {
                    return;
                }
                isDisablingConfirmationShown = true;

                var result = await DisplayAlert(
                    "Please confirm you want to disable the synchronization.",
                    "This process will delete items previously synced to your device by this app.\n\nThe data in your mailbox will not be affected.\n\nContacts created outside of this application will not be removed.",
                    "Disable",
                    "Cancel");

                isDisablingConfirmationShown = false;
                // The result is true when "Disable" is chosen and false on cancel; it is passed to
                // the command in both cases.
                ViewModel.DisableNativeSyncCommand.Execute(result);
            });
        }

        private void UpdateListViewState()
        {
            // Equivalent to IsNativeSyncEnabled or IsNativeSyncDeletionInProgress or
            // IsWaitingForDelete(). For example, with sync enabled the list is disabled even when
            // nothing is being deleted.
            var listviewDisabled = !(!ViewModel.IsNativeSyncEnabled && !ViewModel.IsNativeSyncDeletionInProgress) || ViewModel.IsWaitingForDelete();
            // The checks run in order and the first failing one chooses the header; with
            // permission, license, containers and allowance all present, there is no header.
            if (!ViewModel.HasPermission)
            {
                listView.Header = new NativeSyncNoPermissionHeader();
            }
            else if (!ViewModel.HasLicense)
            {
                listView.Header = new NativeSyncNoLicenseHeader();
            }
            else if (!ViewModel.HasContainers)
            {
                listView.Header = new NativeSyncNoContainersHeader();
            }
            else if(!ViewModel.IsNativeSyncAllowed)
            {
                listView.Header = new NativeSyncNotAllowedHeader();
            }
            else
            {
                listView.Header = null;
            }
            
            listView.IsPullToRefreshEnabled = !listviewDisabled;
            // While disabled, the folder-preview footer is swapped for an empty StackLayout, and
            // pull-to-refresh is switched off.
            listView.Footer = listviewDisabled ? new StackLayout() : footerView;
        }
    }

    public abstract class NativeSyncSettingsPageXaml : ModelBoundContentPage<NativeSyncSettingsPageViewModel>
    {
    }
}

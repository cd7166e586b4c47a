/*
 * Hosts a folder page that shows either a folder's subfolders or its contacts, with a collapsible
 * profile info panel and, on Android, an inline search bar. The constructor binds a
 * FolderDataViewModel, wires the child views' events, and opens the contacts view when a folder
 * has no subfolders. On appearing it subscribes to cache events and calls RefreshInit, which calls
 * Refresh only when the folder cache is loaded and either has not been refreshed by this page yet
 * or looks empty. Refresh queues both the subfolder sync and the contact sync. Toolbar items,
 * display actions and pan gestures are routed into the view model, the search bar or
 * ToSwipeProfilePanel, and guard flags stop their layout passes from overlapping.
 */
using QuabeRia.Apps.Common.Cache;
using static QuabeRia.Apps.Common.Const;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Enums;
using QuabeRia.Apps.Common.Pages.Base;
using QuabeRia.Apps.Common.Pages.Contacts;
using QuabeRia.Apps.Common.Pages.Interfaces;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.ViewModel;
using QuabeRia.Apps.Common.Views;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Pages.Folders
{
    public partial class FolderDataPage : FolderDataPageXaml, ICustomNavigationPage, ICustomBackNavigationPage, ISearchPage, IDisplayActionsPage, IAnimatedNavigationPage
    {
        #region Properties

        /// <summary>
        /// Message name that DisplayActionClicked publishes through MessagingCenter on iOS when the
        /// view mode changes between content and subfolders.
        /// </summary>
        public const string ForcedExitSearchMode = "ForcedExitSearchMode";

        /// <summary>
        /// Last pan offsets seen while a gesture runs; PanGesture_PanUpdated compares them once the
        /// gesture completes.
        /// </summary>
        private double _gestureX = 0;
        private double _gestureY = 0;
        /// <summary>
        /// Duration in milliseconds of the animated profile panel resize in ToSwipeProfilePanel.
        /// </summary>
        private uint _swipeDelayMiliSeconds = 100;

        /// <summary>
        /// Reads through to the view model, so it is null until the binding context is set. Setting
        /// null stores a placeholder Folder with HasSubfolders true, and the value is also pushed
        /// to both child views.
        /// </summary>
        public Folder Folder
        {
            get {
                if (ViewModel != null)
                    return ViewModel.Folder;
                return null;
            }
            set {
                Folder folder = value ?? new Folder() { HasSubfolders = true };

                if (ViewModel != null)
                    ViewModel.Folder = folder;

                subFoldersView.Folder = folder;
                contactsView.Folder = folder;
            }
        }

        /// <summary>
        /// Falls back to ViewSubfolders when there is no view model, and a value set without a view
        /// model is dropped.
        /// </summary>
        public ViewDataPage CurViewDataPage
        {
            get {
                if (ViewModel != null)
                    return ViewModel.CurViewDataPage;
                return ViewDataPage.ViewSubfolders;
            }
            set {
                if (ViewModel != null)
                    ViewModel.CurViewDataPage = value;
            }
        }

        #endregion

        #region Contructors

        public FolderDataPage(Folder folder = null, ViewDataPage viewDataPage = ViewDataPage.ViewSubfolders)
        {
            // The view model must exist before Folder is assigned, because the Folder setter
            // writes into ViewModel; in the reverse order the folder would reach only the child
            // views.
            InitializeComponent();
            BindingContext = new FolderDataViewModel(this);
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;

            Folder = folder;
            // Uses the raw argument, so the app-wide current folder stays null when no folder was
            // passed, even though Folder then holds a placeholder.
            CurrentApp.FolderCurrent = folder;

            if (Folder != null)
            {
                // Example: opening with the default ViewSubfolders on a folder whose HasSubfolders
                // is false switches straight to ViewContacts.
                if (viewDataPage == ViewDataPage.ViewSubfolders && !Folder.HasSubfolders)
                    viewDataPage = ViewDataPage.ViewContacts;
            }

            CurViewDataPage = viewDataPage;

            contactsView.InfoPanelView = infoProfilePanel;

            // Starts the panel collapsed; OnAppearing later expands it if the app-wide flag says
            // it was left swiped open.
            infoProfilePanel.HeightRequest = INFO_PANEL_HEIGHT_COLLAPSED_PX;
            infoProfilePanel.IsSwipedProfilePanel = CurrentApp.IsSwipedProfilePanel;

            searchCtrl.HeightRequest = _Const.APP_SEARCHBAR_HEIGHT;
            searchBar.BackgroundColor = _Const.APP_SEARCHBAR_BACK_COLOR;
            searchBar.TextColor = _Const.APP_SEARCHBAR_TEXT_COLOR;
            // Every text change is forwarded to the contacts view through SearchTextChanged.
            searchBar.TextChanged += (sender, e) => {
                SearchTextChanged(e.NewTextValue);
            };

            searchBar.CancelButtonColor = _Const.APP_SEARCHBAR_TEXT_COLOR;
            btnSearchCancel.BackgroundColor = _Const.APP_SEARCHBAR_BACK_COLOR;
            lblSearchCancel.TextColor = _Const.APP_SEARCHBAR_TEXT_COLOR;
            // The cancel button hides the search bar, which on Android also clears the text and
            // brings back the navigation bar.
            btnSearchCancel.GestureRecognizers.Add(new TapGestureRecognizer() {
                Command = new Command(() =>
                {
                    SetSearchBarVisibility(false);
                })
            });

            infoProfilePanel.LayoutPanUpdated += PanGesture_PanUpdated;
            infoProfilePanel.LayoutTapped += (sender, e) => {
                // A tap toggles the panel: any height above the collapsed height counts as
                // expanded, so the tap collapses it; otherwise it expands, with animation in both
                // cases.
                var isSwipeMaximized = infoProfilePanel.HeightRequest > INFO_PANEL_HEIGHT_COLLAPSED_PX;
                ToSwipeProfilePanel(!isSwipeMaximized, true);
            };

            // Both child views share one pull-to-refresh handler, which syncs with IsPullToRefresh
            // true, and one refresh handler, which syncs without it.
            subFoldersView.PullToRefreshEvent += Controls_PullToRefreshEvent;
            contactsView.PullToRefreshEvent += Controls_PullToRefreshEvent;
            contactsView.CancelSearchEvent += ContactsView_CancelSearchEvent;
            subFoldersView.RefreshDataEvent += Controls_RefreshDataEvent;
            contactsView.RefreshDataEvent += Controls_RefreshDataEvent;

            UpdateInterface();
        }

        #endregion

        #region PageAndVariablesInit

        /// <summary>
        /// Set when RefreshInit triggers its first Refresh; after that, later appearances refresh
        /// only if the cached folder looks empty.
        /// </summary>
        private bool hasRefreshed = false;

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Sets this page's folder as the app-wide current folder again each time the page is
            // shown.
            CurrentApp.FolderCurrent = Folder;

            subFoldersView.OnAppearing();
            contactsView.OnAppearing();
            infoProfilePanel.OnAppearing();
            App.CustomNavigationRenderer?.OnAppearing();
            // These subscriptions are paired with the unsubscriptions in OnDisappearing; without
            // that pairing, handlers would pile up on each appearance and refresh several times.
            CurrentApp.CacheVersionChangedEvent += CurrentApp_CacheVersionChangedEvent;
            CacheApp.Cache.FolderCacheLoadedEvent += Cache_FolderCacheLoadedEvent;

            // Applies the saved panel state without animation, so the layout is set at once when
            // the page shows.
            ToSwipeProfilePanel(CurrentApp.IsSwipedProfilePanel, false);

            RefreshInit();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            subFoldersView.OnDisappearing();
            contactsView.OnDisappearing();
            infoProfilePanel.OnDisappearing();
            CurrentApp.CacheVersionChangedEvent -= CurrentApp_CacheVersionChangedEvent;
            CacheApp.Cache.FolderCacheLoadedEvent -= Cache_FolderCacheLoadedEvent;
        }

        /// <summary>
        /// Reacts only to loads of this page's own folder, matched by Base64EntryId; events for
        /// other folders or with other argument types are ignored.
        /// </summary>
        private void Cache_FolderCacheLoadedEvent(object sender, EventArgs e)
        {
            if (Folder == null)
                return;

            Cache.FolderCache.LoadCacheEventArgs ea = e as Cache.FolderCache.LoadCacheEventArgs;
            if (ea != null && ea.FolderCache != null && ea.FolderCache.Base64EntryId == Folder.Base64EntryId)
            {
                RefreshInit();
            }
        }

        private void RefreshInit()
        {
            Thread.Sleep(10);

            // While this folder's cache is still loading nothing is done;
            // Cache_FolderCacheLoadedEvent calls back in once that load is reported.
            var isLoadingFolderCache = CacheApp.Cache.IsLoadingFolderCache(Folder);
            if (isLoadingFolderCache)
                return;

            var folderCache = CacheApp.Cache.GetFolderCache(Folder);
            if (folderCache != null)
            {
                // Refreshes on the first call, or when the cache claims subfolders but lists none,
                // or when it is a contact folder with zero contacts. Example: a cached contact
                // folder with 0 contacts refreshes on every call, while one with 5 contacts
                // refreshes only the first time. A missing cache entry triggers no refresh.
                if (!hasRefreshed
                    || folderCache.HasSubfolders && folderCache.ListSubFolder.Count == 0
                    || folderCache.Type == ExchangeFolderType.Contact && folderCache.GetContacts().Count() == 0)
                {
                    hasRefreshed = true;
                    Refresh();
                }
            }
        }

        /// <summary>
        /// On returning to this page from a pushed page, the navigation renderer is told the page
        /// reappeared, and the subfolder list is rechecked against the sync source item when one is
        /// set.
        /// </summary>
        public override void PoppedNavigation(Page prevPage)
        {
            base.PoppedNavigation(prevPage);
            App.CustomNavigationRenderer?.OnAppearing();

            if (SyncManager.SyncSourceFolderItem != null)
            {
                DataItemList.CheckSyncSourceItem(subFoldersView.SubFolders);
            }
        }

        /// <summary>
        /// Pauses the child views and cancels this folder's pending subfolder and contact syncs
        /// while the app sleeps; OnResume resumes the views and calls Refresh.
        /// </summary>
        public override void OnSleep()
        {
            base.OnSleep();
            subFoldersView.Sleep();
            contactsView.Sleep();

            CacheApp.Cache.CancelSyncFolderSubFoldersCommand(Folder);
            CacheApp.Cache.CancelSyncFolderContactsCommand(Folder);
        }

        public override void OnResume()
        {
            base.OnResume();
            subFoldersView.Resume();
            contactsView.Resume();

            Refresh();
        }

        private void CurrentApp_CacheVersionChangedEvent(object sender, EventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Queues two separate asynchronous syncs for the current folder, subfolders then contacts,
        /// passing the flag unchanged into both; neither is awaited, so the method returns before
        /// either finishes.
        /// </summary>
        public void Refresh(bool isPullToRefresh = false)
        {
            CacheApp.Cache.SyncFolderSubFoldersCommand.ExecuteAsync(new SyncUpdatedData()
            {
                Folder = Folder,
                IsPullToRefresh = isPullToRefresh
            });

            CacheApp.Cache.SyncFolderContactsCommand.ExecuteAsync(new SyncUpdatedData()
            {
                Folder = Folder,
                IsPullToRefresh = isPullToRefresh
            });
        }

        #endregion

        #region UserInterface

        /// <summary>
        /// When the user may sync, runs the sync start command; otherwise opens an external web
        /// address in the system browser, and any exception from that is caught and dropped.
        /// </summary>
        public void processButtonTapped()
        {
            if (ViewModel != null)
            {
                if (SyncManager.IsUserSyncCan)
                {
                    var command = SyncManager.SyncStartCommand;
                    command.Execute(null);
                }
                else
                {
                    try
                    {
                        Device.OpenUri(new Uri("https://dashboard.example"));
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private void Controls_PullToRefreshEvent(object sender, EventArgs e)
        {
            Refresh(true);
        }

        private void Controls_RefreshDataEvent(object sender, EventArgs e)
        {
            Refresh();
        }

        #endregion

        #region Actions

        private void UpdateInterface()
        {
            // Uses the folder name only when the folder has a non-empty Base64EntryId; a folder
            // without an id gets the fixed all-folders title.
            Title = Folder != null && !string.IsNullOrEmpty(Folder.Base64EntryId) ? Folder.Name : "All Public Folders";

            if (ViewModel != null)
                ViewModel.UpdateInterface();
        }

        public void DisplayActionClicked(DisplayAction displayAction)
        {
            if (displayAction == null)
                return;

            // Switching between content and subfolders first leaves search mode: on iOS through a
            // MessagingCenter message, elsewhere by hiding the search bar on the main thread.
            if (displayAction.Name == "viewContent" || displayAction.Name == "viewSubfolders")
            {
                if (Device.RuntimePlatform == Device.iOS)
                {
                    MessagingCenter.Send<FolderDataPage>(this, ForcedExitSearchMode);
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        SetSearchBarVisibility(false);
                    });
                }

                ViewModel?.UpdateViewMode(displayAction);
            }
            else if (displayAction.Name == "makeSyncSource")
            {
                subFoldersView.MakeSyncFolder(Folder);
            }
            else if (displayAction.Name == "viewSettings")
            {
                CurrentApp.PushAsync(new SettingsPage());
            }
            else if (displayAction.Name == "addNewContact")
            {
                // Blocks adding a contact when the folder has no permission object or its
                // permission forbids creating items, and shows the alert on the main thread. A
                // null Folder skips the check and opens the editor.
                if (Folder != null && (Folder.FolderPermission == null || !Folder.FolderPermission.CanCreateItems))
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        CurrentApp.MainPage.DisplayAlert("Information!", $"You don't have permissions to add contacts in \"{Folder.Name}\" folder!", "OK");
                    });
                }
                else
                    CurrentApp.PushAsync(new EditContactPage(Folder, contactsView));
            }
        }

        public void ShowDisplayAlerts(View view = null)
        {
            // Shows the view model's current action list and routes the chosen entry back to
            // DisplayActionClicked.
            DisplayAlertsCtrl.Show(this, ViewModel.DisplayActionsList, DisplayActionClicked, view);
        }

        public bool IsAnimatedNavigation => false;

        /// <summary>
        /// The more-actions item opens the display-action list only on Android; on other platforms
        /// it does nothing here.
        /// </summary>
        public async void ToolbarAction(string actionName)
        {
            if (actionName == "settingsItem")
            {
                await CurrentApp.PushAsync(new SettingsPage());
            }
            else if (actionName == "searchItem")
            {
                SetSearchBarVisibility(true);
            }
            else if (actionName == "moreActionsItem")
            {
                if (Device.RuntimePlatform == Device.Android)
                {
                    ShowDisplayAlerts();
                }
            }
        }

        #endregion

        #region Updating UI

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (ViewModel == null)
                return;

            // Only this property change is handled; it rebuilds the page toolbar from the view
            // model.
            if (e.PropertyName == "ToolbarItemsProperty")
            {
                UpdateToolbarItems();
            }
        }

        private void UpdateToolbarItems()
        {
            // ToolbarItems is a UI collection, so it is changed on the main thread: it is cleared
            // and refilled in list order, then the custom renderer is asked to redraw the toolbar.
            Device.BeginInvokeOnMainThread(() =>
            {
                ToolbarItems.Clear();
                foreach (var item in ViewModel.ToolbarItemsList)
                {
                    ToolbarItems.Add(item);
                }

                App.CustomNavigationRenderer?.UpdateToolbar();
            });
        }

        #endregion

        #region SearchBar

        public void SearchTextChanged(string text)
        {
            contactsView.SearchTextChanged(text);
        }

        /// <summary>
        /// When the contacts view cancels a search, Android hides the inline search bar if it is
        /// showing, while other platforms ask the navigation renderer to cancel its search bar.
        /// </summary>
        private void ContactsView_CancelSearchEvent(object sender, EventArgs e)
        {
            if (Device.RuntimePlatform == Device.Android)
            {
                if (searchCtrl != null && searchCtrl.IsVisible)
                {
                    SetSearchBarVisibility(false);
                }
            }
            else
            {
                App.CustomNavigationRenderer?.CancelSearchBar();
            }
        }

        /// <summary>
        /// Always records the state on the contacts view, but only Android changes the layout.
        /// There the navigation bar is swapped for the inline search control, the text is cleared
        /// on hide, the bar is focused on show, and the layout is re-measured through
        /// UpdateSearchCtrl.
        /// </summary>
        public void SetSearchBarVisibility(bool isVisible)
        {
            if (contactsView != null)
                contactsView.IsSetSearchBarVisible = isVisible;

            if (Device.RuntimePlatform == Device.Android)
            {
                NavigationPage.SetHasNavigationBar(this, !isVisible);
                searchCtrl.IsVisible = isVisible;

                if (!isVisible)
                {
                    searchBar.Text = "";
                }
                else
                {
                    searchBar.Focus();
                    searchCtrl.HeightRequest = _Const.APP_SEARCHBAR_HEIGHT;
                }

                UpdateSearchCtrl();
            }
        }

        #endregion

        #region ProfilePanel

        private DateTime _lastBackButtonClicked = DateTime.Now;
        /// <summary>
        /// Re-entrancy guards: each is set while its layout routine runs and cleared in a finally
        /// block, so a request made during that time is dropped, not queued.
        /// </summary>
        private bool _isSwipeProcessing = false;
        private bool _isLayoutUpdating = false;
        private bool _isSearchCtrlUpdating = false;

        /// <summary>
        /// The offsets are reset when the gesture starts, follow it while it runs and are compared
        /// when it completes. A mostly vertical swipe down collapses the panel and one up expands
        /// it; horizontal swipes are ignored.
        /// </summary>
        private async void PanGesture_PanUpdated(object sender, PanUpdatedEventArgs e)
        {
            try
            {
                switch (e.StatusType)
                {
                    case GestureStatus.Started:
                    case GestureStatus.Running:
                        {
                            _gestureX = e.TotalX;
                            _gestureY = e.TotalY;
                        }
                        break;
                    case GestureStatus.Completed:
                        {
                            // Example: a pan ending at X=20, Y=-80 is mostly vertical and upward,
                            // so the panel expands; one ending at X=90, Y=30 is mostly horizontal
                            // and is ignored.
                            if (Math.Abs(_gestureY) > Math.Abs(_gestureX))
                            {
                                if (_gestureY > 0)
                                {
                                    ToSwipeProfilePanel(false, true);
                                }
                                else
                                {
                                    ToSwipeProfilePanel(true, true);
                                }
                            }
                        }
                        break;
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// toSwipe true expands the panel to 201 px and false collapses it to the collapsed height.
        /// Each branch runs only when the current HeightRequest is not already at its target, so
        /// repeated calls do nothing. Calls made while an earlier one is still running are dropped.
        /// </summary>
        private void ToSwipeProfilePanel(bool toSwipe, bool isAnimate = true)
        {
            if (_isSwipeProcessing)
                return;

            var action = new Action(async () =>
            {
                try
                {
                    _isSwipeProcessing = true;
                    double infoHeightPx = 201;

                    if (!toSwipe && infoProfilePanel.HeightRequest > INFO_PANEL_HEIGHT_COLLAPSED_PX)
                    {
                        CurrentApp.IsSwipedProfilePanel = false;
                        // The panel sits at the bottom of mainLayout, so its top is the layout
                        // height minus the panel height. Example: with a layout height of 800, the
                        // expand branch places it at 800-201=599 with height 201.
                        var heightLayout = mainLayout.Height - INFO_PANEL_HEIGHT_COLLAPSED_PX;

                        infoProfilePanel.IsSwipedProfilePanel = CurrentApp.IsSwipedProfilePanel;
                        var rect = new Rectangle(infoProfilePanel.X, heightLayout, infoProfilePanel.Width, INFO_PANEL_HEIGHT_COLLAPSED_PX);
                        if (isAnimate)
                        {
                            await infoProfilePanel.LayoutTo(rect,
                                _swipeDelayMiliSeconds, Easing.Linear);
                        }
                        else
                        {
                            infoProfilePanel.Layout(rect);
                        }
                        // The tap handler and later calls read HeightRequest to decide the panel's
                        // state, so it must match the new height.
                        infoProfilePanel.HeightRequest = rect.Height;

                        // On Android, UpdateSearchCtrl recomputes the data area and also subtracts
                        // the search bar when it is visible. Elsewhere the data area is resized to
                        // fill the space above the panel in a short animation.
                        if (Device.RuntimePlatform == Device.Android)
                        {
                            UpdateSearchCtrl();
                        }
                        else
                        {
                            rect = new Rectangle(layoutData.X, layoutData.Y, layoutData.Width, heightLayout);
                            layoutData.HeightRequest = rect.Height;
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await layoutData.LayoutTo(rect,
                                    10, Easing.Linear);
                            });
                        }
                    }
                    else if (toSwipe && infoProfilePanel.HeightRequest < infoHeightPx
                        && !CurrentApp.IsLoadProfileProcessing)
                    {
                        CurrentApp.IsSwipedProfilePanel = true;
                        var heightLayout = mainLayout.Height - infoHeightPx;

                        infoProfilePanel.IsSwipedProfilePanel = CurrentApp.IsSwipedProfilePanel;
                        var rect = new Rectangle(infoProfilePanel.X, heightLayout, infoProfilePanel.Width, infoHeightPx);
                        infoProfilePanel.HeightRequest = rect.Height;

                        if (isAnimate)
                        {
                            await infoProfilePanel.LayoutTo(rect,
                                _swipeDelayMiliSeconds, Easing.Linear);
                        }
                        else
                        {
                            infoProfilePanel.Layout(rect);
                        }

                        if (Device.RuntimePlatform == Device.Android)
                        {
                            UpdateSearchCtrl();
                        }
                        else
                        {
                            rect = new Rectangle(layoutData.X, layoutData.Y, layoutData.Width, heightLayout);
                            layoutData.HeightRequest = rect.Height;
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await layoutData.LayoutTo(rect,
                                    10, Easing.Linear);
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }
                finally
                {
                    _isSwipeProcessing = false;
                }
            });

            // Animated requests are posted to the main thread and return at once; unanimated ones
            // run inline on the caller's thread.
            if (isAnimate)
            {
                Device.BeginInvokeOnMainThread(action);
            }
            else
            {
                action();
            }
        }

        #endregion

        #region BackNavigation

        /// <summary>
        /// Returns a new empty stack when there is no view model, so callers never get null.
        /// </summary>
        public Stack<FolderPathData> StackFoldersPath
        {
            get
            {
                if (ViewModel != null)
                    return ViewModel.StackFoldersPath;
                return new Stack<FolderPathData>();
            }
        }

        public bool IsUpdateActionBar { get; set; }

        /// <summary>
        /// Pops without animation, and only when this page is the current page, so a back press
        /// meant for another page does not pop this one.
        /// </summary>
        public async void BackButtonClicked()
        {
            if (App.CurrentPage == this)
            {
                await CurrentApp.PopAsync(false);
            }
        }

        #endregion

        /// <summary>
        /// Forces a relayout of the data area by growing it by one pixel and shrinking it back,
        /// each step over 1 ms; the flag drops requests that overlap.
        /// </summary>
        private void UpdateLayout()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                if (_isLayoutUpdating)
                    return;

                try
                {
                    _isLayoutUpdating = true;
                    var height = layoutData.Height;
                    var rect = new Rectangle(layoutData.X, layoutData.Y, layoutData.Width, height + 1);
                    await layoutData.LayoutTo(rect, 1, Easing.Linear);

                    rect = new Rectangle(layoutData.X, layoutData.Y, layoutData.Width, height);
                    await layoutData.LayoutTo(rect, 1, Easing.Linear);
                }
                catch
                {

                }
                finally
                {
                    _isLayoutUpdating = false;
                }
            });
        }

        private void UpdateSearchCtrl()
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                if (_isSearchCtrlUpdating || Device.RuntimePlatform != Device.Android)
                    return;

                try
                {
                    _isSearchCtrlUpdating = true;
                    // Example: a layout height of 800 with a 201 px panel leaves 599 for the data
                    // area, minus the search bar height when the bar is visible.
                    var height = mainLayout.Height - infoProfilePanel.Height;
                    if (searchCtrl.IsVisible)
                        height -= _Const.APP_SEARCHBAR_HEIGHT;

                    var rect = new Rectangle(layoutData.X, layoutData.Y, layoutData.Width, height);
                    layoutData.Layout(rect);
                    layoutData.HeightRequest = height;

                    // The search control is pinned to its fixed height through both HeightRequest
                    // and MinimumHeightRequest.
                    if (searchCtrl.IsVisible)
                    {
                        rect = new Rectangle(searchCtrl.X, searchCtrl.Y, searchCtrl.Width, _Const.APP_SEARCHBAR_HEIGHT);
                        searchCtrl.Layout(rect);
                        searchCtrl.HeightRequest = _Const.APP_SEARCHBAR_HEIGHT;
                        searchCtrl.MinimumHeightRequest = _Const.APP_SEARCHBAR_HEIGHT;
                    }
                }
                catch { }
                finally
                {
                    _isSearchCtrlUpdating = false;
                }
            });
        }
    }
}

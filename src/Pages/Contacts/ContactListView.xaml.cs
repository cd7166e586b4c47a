/*
 * Shows a folder's contacts as a searchable list built from the shared contact cache, and rebuilds
 * the rows whenever the cache reports a sync, a finished load or a new photo for this folder.
 * OnAppearing attaches the cache and app-timer handlers, and OnDisappearing detaches them. Taps
 * and search text are only stored when they happen; the periodic app timer later opens the details
 * page or rebuilds the list for the new phrase. UpdateContactList builds the rows and assigns
 * ContactList, whose setter runs UpdateUI to refresh the list, the empty-state label and the info
 * panel on the main thread.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using QuabeRia.Apps.Common.Cache;
using static QuabeRia.Apps.Common.Const;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Data;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.Views;
using QuabeRia.Apps.Common.Views.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Pages.Contacts
{
    public partial class ContactListView : ContactListViewXaml
    {
        public Folder Folder { get => _folder; set => _folder = value; }
        /// <summary>
        /// Assigning replaces the rows and runs CheckBorders on them under the shared lock, then
        /// refreshes the UI outside the lock.
        /// </summary>
        public List<DataItemList> ContactList 
        {
            get => _contactList;
            set 
            {
                lock (_lock)
                {
                    _contactList = value;
                    DataItemList.CheckBorders(ContactList);
                }
                UpdateUI();
            }
        }
        public InfoPanelView InfoPanelView { get => _infoPanelView; set => _infoPanelView = value; }

        private Folder _folder = null;
        private List<DataItemList> _contactList = new List<DataItemList>();

        private InfoPanelView _infoPanelView = null;

        private Dictionary<string, DataItemList> dictDataItem = new Dictionary<string, DataItemList>();

        /// <summary>
        /// Contact chosen by the last accepted tap, waiting for the next timer tick to open its
        /// details page; null when nothing is pending.
        /// </summary>
        private ContactDetails _tappedContactDetails = null;
        private DateTime _lastTappedDT = DateTime.Now;

        public event EventHandler PullToRefreshEvent = null;
        public event EventHandler RefreshDataEvent = null;
        public event EventHandler CancelSearchEvent = null;

        /// <summary>
        /// searchPhrase is the latest trimmed search-bar text; searchRequest is the phrase the list
        /// was last rebuilt for, and the timer rebuilds when the two differ.
        /// </summary>
        private string searchPhrase = "";
        private string searchRequest = "";
        /// <summary>
        /// Set when a new ItemsSource is assigned, so that the ItemAppearing events it causes are
        /// not taken for user scrolling.
        /// </summary>
        private bool _isItemsSourceInit = false;
        /// <summary>
        /// Set by the owner when the search bar is shown; ListView_ItemAppearing reads and resets
        /// it the same way as _isItemsSourceInit.
        /// </summary>
        public bool IsSetSearchBarVisible = false;

        private bool _isLoadingIndicatorVisible = false;
        private bool _isUpdateContactList = false;

        /// <summary>
        /// Timing state for ListView_ItemAppearing: when an item last appeared, when the search was
        /// last hidden or cancelled, and how many seconds must pass before it may be hidden again.
        /// </summary>
        private DateTime _lastItemAppearingDT = DateTime.Now;
        private DateTime _lastHideSearchDT = DateTime.Now;
        private int _secondsInterval = 1;

        public ContactListView()
        {
            InitializeComponent();
            BindingContext = new ViewModel.BaseViewModel();
            listView.ItemTapped += ListView_ItemTapped;
            listView.ItemAppearing += ListView_ItemAppearing;
            listView.IsPullToRefreshEnabled = true;
            // Pull-to-refresh only raises PullToRefreshEvent; the sync handler later drives the
            // spinner through listView.IsRefreshing, and Clear stops it.
            listView.RefreshCommand = new Command(() => PullToRefreshEvent?.Invoke(this, null));
        }
        
        public override void OnAppearing()
        {
            base.OnAppearing();

            CurrentApp.AppTimerEvent += CurrentApp_AppTimerEvent;
            CacheApp.Cache.SyncContactsUpdatedEvent += Cache_SyncContactsUpdatedEvent;
            CacheApp.Cache.LoadPhotoContactCommandFinishedEvent += Cache_LoadPhotoCommandFinishedEvent;
            CacheApp.Cache.FolderCacheLoadedEvent += Cache_FolderCacheLoadedEvent;

            // Reloads on each appearance because cache updates may have arrived while the handlers
            // were detached, or the sort order changed in the settings.
            CacheApp.Cache.SortContacts(_folder);
            UpdateContactList();
        }
        public override void OnDisappearing()
        {
            base.OnDisappearing();

            CurrentApp.AppTimerEvent -= CurrentApp_AppTimerEvent;
            CacheApp.Cache.SyncContactsUpdatedEvent -= Cache_SyncContactsUpdatedEvent;
            CacheApp.Cache.LoadPhotoContactCommandFinishedEvent -= Cache_LoadPhotoCommandFinishedEvent;
            CacheApp.Cache.FolderCacheLoadedEvent -= Cache_FolderCacheLoadedEvent;
        }

        public override void Resume()
        {
            base.Resume();

            UpdateContactList();
        }

        public override void Clear()
        {
            base.Clear();
            Sleep();
            listView.EndRefresh();
        }

        /// <summary>
        /// Runs on each app timer tick. A pending tap takes priority over a pending search change,
        /// so when both are set the search waits one more tick.
        /// </summary>
        private void CurrentApp_AppTimerEvent(object sender, EventArgs e)
        {
            if (_tappedContactDetails != null)
            {
                ContactDetails contactDetails = _tappedContactDetails;
                // Cleared before dispatching, so the next tick cannot push the same page twice.
                _tappedContactDetails = null;
                Device.BeginInvokeOnMainThread(async () => 
                {
                    await CurrentApp.PushAsync(new ContactDetailsPage(_folder, contactDetails, this), true);
                    // Re-enables the list that ListView_ItemTapped disabled, and only after the
                    // page push has completed.
                    listView.IsEnabled = true;
                });
            }
            else if (searchPhrase != searchRequest)
            {
                // Because the phrase is recorded first, the rebuild runs once per change: typing
                // "an" and then "ann" between two ticks gives a single rebuild for "ann".
                searchRequest = searchPhrase;
                UpdateContactList();
            }
        }

        /// <summary>
        /// Handles sync progress only for the folder shown here, matched by Base64EntryId.
        /// </summary>
        private void Cache_SyncContactsUpdatedEvent(SyncUpdatedData updatedData)
        {
            if (_folder != null && updatedData != null && updatedData.Folder != null && _folder.Base64EntryId == updatedData.Folder.Base64EntryId)
            {
                FolderCache folderCache = CacheApp.Cache.GetFolderCache(_folder);
                // The full-screen indicator appears only while a sync runs on a folder that has no
                // contacts yet; an existing list stays visible during a sync.
                IsLoadingIndicatorVisible = updatedData.IsSyncStarted && folderCache.GetContacts().Count() == 0;
                bool isPullToRefresh = updatedData.IsSyncStarted && updatedData.IsPullToRefresh;
                UpdateContactList();
                Device.BeginInvokeOnMainThread(() => 
                {
                    // Shows the pull-to-refresh spinner only while a sync started by
                    // pull-to-refresh is running, and hides it for any other update of this
                    // folder.
                    listView.IsRefreshing = isPullToRefresh;
                });
            }
        }
        /// <summary>
        /// Updates only the row whose contact UniqueId matches the loaded photo's ItemId; ids that
        /// are not in the current list are ignored.
        /// </summary>
        private void Cache_LoadPhotoCommandFinishedEvent(object sender, EventArgs e)
        {
            if (e is DataEventArgs eventArgs)
            {
                if (dictDataItem.ContainsKey(eventArgs.ItemId))
                {
                    dictDataItem[eventArgs.ItemId].UpdatePhoto();
                }
            }
        }
        private void Cache_FolderCacheLoadedEvent(object sender, EventArgs e)
        {
            if (_folder == null)
            {
                return;
            }

            if (e is FolderCache.LoadCacheEventArgs eventArgs && eventArgs.FolderCache != null && eventArgs.FolderCache.Base64EntryId == _folder.Base64EntryId)
            {
                // Clears the indicator that UpdateContactList showed while the cache was loading.
                IsLoadingIndicatorVisible = false;
                UpdateContactList();
            }
        }
        /// <summary>
        /// Write-only. The value is stored under the lock and read later by the main-thread
        /// callback, so the last value set before the callback runs wins. The indicator and the
        /// list content are never visible at the same time.
        /// </summary>
        public bool IsLoadingIndicatorVisible 
        { 
            set 
            {
                lock (_lock)
                {
                    _isLoadingIndicatorVisible = value;
                }
                Device.BeginInvokeOnMainThread(() => 
                {
                    loadingIndicator.IsVisible = _isLoadingIndicatorVisible;
                    layoutContent.IsVisible = !_isLoadingIndicatorVisible;
                });
            }
        }

        /// <summary>
        /// Rebuilds the rows from the folder cache using the current searchPhrase. While the cache
        /// is still loading, it only shows the loading indicator; Cache_FolderCacheLoadedEvent
        /// later hides the indicator and calls back here. A call made while another rebuild is
        /// running is dropped, not queued.
        /// </summary>
        private void UpdateContactList()
        {
            bool isLoadingFolderCache = CacheApp.Cache.IsLoadingFolderCache(_folder);
            bool isUpdateContactList;
            lock (_lock)
            {
                // Read and set in one step, so cache events on two threads cannot both rebuild.
                isUpdateContactList = _isUpdateContactList;
                if (!isLoadingFolderCache) _isUpdateContactList = true;
            }

            if (!isLoadingFolderCache && !isUpdateContactList)
            {
                try
                {
                    FolderCache folderCache = CacheApp.Cache.GetFolderCache(_folder);
                    if (folderCache == null)
                    {
                        // Releases the guard so that a later call can rebuild once the cache
                        // exists.
                        _isUpdateContactList = false;
                        return;
                    }

                    Dictionary<string, List<string>> dictFoundText = new Dictionary<string, List<string>>();
                    // dictFoundText maps a contact's UniqueId to the texts that matched the
                    // phrase, and the row uses them to format its search result.
                    IEnumerable<ContactDetails> contacts = folderCache.GetContacts(searchPhrase, out dictFoundText);
                    List<DataItemList> listDataItem = new List<DataItemList>();
                    // dictDataItem is refilled together with the rows, so photo updates reach only
                    // rows of the current list.
                    dictDataItem.Clear();
                    foreach (ContactDetails contactItem in contacts)
                    {
                        if (contactItem != null)
                        {
                            List<string> values = (contactItem.UniqueId != null && dictFoundText.ContainsKey(contactItem.UniqueId)) ? dictFoundText[contactItem.UniqueId] : null;
                            DataItemList dataItem = new DataItemList(contactItem, values, searchPhrase);
                            dataItem.FormattedPhrase = searchPhrase;
                            listDataItem.Add(dataItem);
                            // A later duplicate UniqueId overwrites the earlier entry, so only the
                            // last row gets photo updates; a row without an id gets none.
                            if (contactItem.UniqueId != null) dictDataItem[contactItem.UniqueId] = dataItem;
                        }
                    }
                    ContactList = listDataItem;
                }
                catch (Exception ex)
                {
                    Log.Error(ex, false);
                }
                // Reached after both success and a logged exception, so a failed rebuild does not
                // block later ones.
                _isUpdateContactList = false;
            }
            else
            {
                // A call skipped because another rebuild is running changes nothing.
                if (isLoadingFolderCache)
                {
                    IsLoadingIndicatorVisible = true;
                }
            }
        }

        /// <summary>
        /// Works out the empty-state values before dispatching, then applies the list and labels on
        /// the main thread and updates the info panel with the folder's status.
        /// </summary>
        private void UpdateUI()
        {
            FolderCache folderCache = CacheApp.Cache.GetFolderCache(_folder);
            if (folderCache == null)
            {
                return;
            }
            IEnumerable<ContactDetails> allListContact = folderCache.GetContacts();

            bool isNoDataVisible = _contactList.Count == 0;

            Device.BeginInvokeOnMainThread(() =>
            {
                // Marks the ItemAppearing events the new source is about to cause, so that they do
                // not hide the search.
                _isItemsSourceInit = true;
                listView.ItemsSource = _contactList;
                listView.RowHeight = string.IsNullOrEmpty(searchPhrase) ? _Const.LISTVIEW_ROW_HEIGHT : _Const.LISTVIEW_ROW_HEIGHT_SEARCHED;
                noDataLabel.Font = Font.SystemFontOfSize(_Const.LISTVIEW_FONT_SIZE, FontAttributes.Italic);
                // "Nothing Found" appears only when a non-empty phrase matched nothing in a folder
                // that has contacts; an empty folder shows "Empty folder" even while searching.
                if (!string.IsNullOrEmpty(searchPhrase) && _contactList.Count == 0 && allListContact.Count() > 0)
                {
                    noDataLabel.Text = "Nothing Found";
                }
                else
                {
                    noDataLabel.Text = "Empty folder";
                }
                noDataCtnr.IsVisible = isNoDataVisible;
                listView.IsVisible = !isNoDataVisible;
            });

            if (_infoPanelView != null)
            {
                _infoPanelView.UpdateStatusInfo(folderCache);
            }
        }

        public void RefreshData()
        {
            RefreshDataEvent?.Invoke(this, null);
        }

        /// <summary>
        /// Accepts a tap only if more than 500 ms have passed since the previous tap, then disables
        /// the list until the timer has opened the details page.
        /// </summary>
        private void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            DataItemList item = e.Item as DataItemList;
            TimeSpan timeSpan = DateTime.Now - _lastTappedDT;
            // The time is also updated on rejected taps, so of taps at 0, 300 and 700 ms at most
            // the first is accepted, because each later one comes under 500 ms after the one
            // before.
            _lastTappedDT = DateTime.Now;
            if (item.ContactDetails != null && timeSpan.TotalMilliseconds > 500)
            {
                _tappedContactDetails = item.ContactDetails;
                listView.IsEnabled = false;
            }
        }
        /// <summary>
        /// Treats item appearances as scrolling and then ends the search: with an empty phrase it
        /// raises CancelSearchEvent, and otherwise it only hides the keyboard.
        /// </summary>
        private void ListView_ItemAppearing(object sender, ItemVisibilityEventArgs e)
        {
            // An appearance less than 100 ms after the previous one is skipped and also resets the
            // clock, so a steady stream of fast events is handled only after a pause.
            if ((DateTime.Now - _lastItemAppearingDT).TotalMilliseconds < 100)
            {
                _lastItemAppearingDT = DateTime.Now;
                return;
            }
            _lastItemAppearingDT = DateTime.Now;

            // The first appearance after a new source, or after the search bar is shown, is
            // consumed and starts a one-second grace period.
            if (_isItemsSourceInit || IsSetSearchBarVisible)
            {
                _lastHideSearchDT = DateTime.Now;
                _isItemsSourceInit = false;
                IsSetSearchBarVisible = false;
                _secondsInterval = 1;
                return;
            }

            // For example, right after a reset, scrolling within 1 s does nothing; after a hide,
            // the next hide must wait 3 s.
            if ((DateTime.Now - _lastHideSearchDT).TotalSeconds < _secondsInterval) return;

            _lastHideSearchDT = DateTime.Now;
            _secondsInterval = 3;

            if (string.IsNullOrEmpty(searchPhrase))
            {
                CancelSearchEvent?.Invoke(null, null);
            }
            else
            {
                // Hides the keyboard through the navigation renderer when one is set, and
                // otherwise through the device hardware service.
                if (App.CustomNavigationRenderer != null)
                {
                    App.CustomNavigationRenderer.HideSearchKeyboard();
                }
                else
                {
                    CurrentApp.DeviceHardwareService.HideKeyboard();
                }
            }
        }
        /// <summary>
        /// Only stores the phrase; the list is rebuilt on the next app timer tick. Null becomes
        /// empty, and only spaces are trimmed, so "  ann " becomes "ann".
        /// </summary>
        public void SearchTextChanged(string text)
        {
            text = text ?? "";
            searchPhrase = text.Trim(' ');
        }
    }

    /// <summary>
    /// Closes ModelBoundContentView over BaseViewModel, matching the BaseViewModel that the
    /// constructor sets as BindingContext.
    /// </summary>
    public abstract class ContactListViewXaml : ModelBoundContentView<ViewModel.BaseViewModel> { }
}

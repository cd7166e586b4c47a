/*
 * View model behind a folder page that builds the menu of display actions and the list of toolbar
 * buttons for the current folder. Which entries appear depends on the folder's type, its
 * permissions, the current view (subfolders, contacts or mail), the platform and sync
 * availability. Init subscribes to cache and profile events, starts loading the folder's
 * permissions and builds both lists. The permission load and the subscribed events rebuild the
 * display actions afterwards. Every toolbar button invokes the page's ToolbarAction with its own
 * action name. UpdateViewMode switches between the subfolder and content views or, for mail
 * folders, replaces the page with a mail list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ListDiff;
using QuabeRia.Apps.Common.Cache;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Enums;
using QuabeRia.Apps.Common.Pages;
using QuabeRia.Apps.Common.Pages.Folders;
using QuabeRia.Apps.Common.Pages.Interfaces;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.Views;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.ViewModel
{
    public class FolderDataViewModel : BaseViewModel
    {
        private Folder _folder;
        public List<ToolbarItem> ToolbarItemsList
        {
            get { return _toolbarItemsList; }
        }
        public Stack<FolderPathData> StackFoldersPath
        {
            get { return _stackFoldersPath; }
        }

        #region Commands

        private Command _getFolderPermissionsCommand;

        public Command GetFolderPermissionsCommand
        {
            get { return _getFolderPermissionsCommand ?? (_getFolderPermissionsCommand = new Command(ExecuteGetFolderPermissionsCommand)); }
        }

        #endregion

        #region Actions

        /// <summary>
        /// Name passed to OnPropertyChanged whenever the toolbar list is rebuilt; listeners must
        /// watch for this exact string.
        /// </summary>
        public const string ToolbarItemsProperty = "ToolbarItemsProperty";
        /// <summary>
        /// These four strings serve as both the item Text and the command parameter, so the page's
        /// ToolbarAction receives one of them.
        /// </summary>
        public const string MoreActionsItem = "moreActionsItem";
        public const string SearchItemChanged = "searchItemChanged";
        public const string SearchItem = "searchItem";
        public const string SettingsItem = "settingsItem";

        private Command _commandToolbarAction;

        #endregion

        /// <summary>
        /// The page starts in the subfolder view.
        /// </summary>
        private ViewDataPage _curViewDataPage = ViewDataPage.ViewSubfolders;

        private List<DisplayAction> _displayActionsList = new List<DisplayAction>();
        private List<ToolbarItem> _toolbarItemsList = new List<ToolbarItem>();
        private Stack<FolderPathData> _stackFoldersPath = new Stack<FolderPathData>();

        public FolderDataViewModel(FolderDataPage folderDataPage)
        {
            // With a null page the toolbar command stays null, and toolbar items get no command.
            if (folderDataPage != null)
            {
                _commandToolbarAction = new Command<string>(folderDataPage.ToolbarAction);
            }
        }

        /// <summary>
        /// RefreshData only starts the asynchronous permission load, so UpdateControls first builds
        /// the lists with whatever permissions the folder already holds. The load rebuilds them
        /// when it returns.
        /// </summary>
        public override void Init()
        {
            base.Init();
            SubscribeEvents();
            RefreshData();
            UpdateControls();
        }

        private void CurrentApp_LoadProfileFinishedEvent(object sender, EventArgs e)
        {
            UpdateDisplayActionsList();
        }

        /// <summary>
        /// Drops the cache and profile subscriptions; the page's resume subscribes them again.
        /// </summary>
        public override void Sleep()
        {
            base.Sleep();
            UnSubscribeEvents();
        }

        #region EventFunctions

        /// <summary>
        /// Both handlers rebuild the display actions list.
        /// </summary>
        public override void SubscribeEvents()
        {
            base.SubscribeEvents();
            CacheApp.Cache.UpdatedCurrentFolder += Cache_UpdatedCurrentFolder;
            App.CurrentApp.LoadProfileFinishedEvent += CurrentApp_LoadProfileFinishedEvent;
        }

        /// <summary>
        /// Removes exactly the handlers added in SubscribeEvents, so a sleeping view model stops
        /// reacting to cache and profile changes.
        /// </summary>
        public override void UnSubscribeEvents()
        {
            base.UnSubscribeEvents();
            CacheApp.Cache.UpdatedCurrentFolder -= Cache_UpdatedCurrentFolder;
            App.CurrentApp.LoadProfileFinishedEvent -= CurrentApp_LoadProfileFinishedEvent;
        }

        private void Cache_UpdatedCurrentFolder(object obj, EventArgs e)
        {
            UpdateDisplayActionsList();
        }

        public override void UpdateControls()
        {
            base.UpdateControls();

            UpdateInterface();
        }

        #endregion

        #region property

        public void RefreshData()
        {
            GetFolderPermissionsCommand.Execute(null);
        }

        public Folder Folder
        {
            get { return _folder; }
            set
            {
                // Assigning null stores a fresh folder marked as having subfolders, so the
                // property is not null after any assignment.
                _folder = value ?? new Folder() { HasSubfolders = true };
                OnPropertyChanged("Folder");
            }
        }
                /// <summary>
                /// The setter only raises the list-view notifications and does not rebuild the
                /// actions or toolbar, which is why UpdateViewMode calls UpdateInterface after it.
                /// </summary>
                public ViewDataPage CurViewDataPage
        {
            get { return _curViewDataPage; }
            set
            {
                _curViewDataPage = value;
                UpdateListControls();
            }
        }

        /// <summary>
        /// False only for a contact folder shown in a non-subfolder view. A contact folder in
        /// ViewContacts gives false; any other type, or no folder, gives true.
        /// </summary>
        public bool IsFoldersView => _folder != null && _folder.Type == ExchangeFolderType.Contact ? (_curViewDataPage == ViewDataPage.ViewSubfolders ? true : false) : true;

        public List<DisplayAction> DisplayActionsList => _displayActionsList;

        #endregion

        private async void ExecuteGetFolderPermissionsCommand()
        {
            // Needs a folder with an entry id; without one, nothing is loaded.
            if (Folder == null || string.IsNullOrEmpty(Folder.Base64EntryId))
                return;

            try
            {
                CommandRequest commandRequest = AddCommandRequest("GetFolderPermissionsCommand", GetFolderPermissionsCommand);
                CancellationTokenSource _cancelToken = commandRequest.CancelToken;

                IPublicFoldersService publicFoldersService = ServiceFactory.CreatePublicFoldersService();
                // The permissions are stored on the folder itself. UpdateDisplayActionsList reads
                // them on iOS to enable the add-contact entry.
                Folder.FolderPermission = await publicFoldersService.GetFolderPermissions(_cancelToken.Token, Folder.Base64EntryId);

                UpdateDisplayActionsList();
                // After the load, the toolbar is rebuilt only on Android.
                if (Device.RuntimePlatform == Device.Android) UpdateToolbarItems();

                // Reached only on success; a cancelled or failed load skips it.
                RemoveCommandRequest("GetFolderPermissionsCommand");
            }
            catch (TaskCanceledException)
            {
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        public void UpdateInterface()
        {
                // Actions are rebuilt before the toolbar, and the toolbar rebuild raises its
                // change notice last.
                UpdateDisplayActionsList();
            UpdateToolbarItems();
        }

        private void UpdateToolbarItems()
        {
            // All four items are built on each call, but only the two search items can be added
            // below.
            var moreActionsItem = new ToolbarItem { Text = MoreActionsItem, Icon = "more.png", Order = ToolbarItemOrder.Secondary};
            var searchItemChanged = new ToolbarItem { Text = SearchItemChanged, Order = ToolbarItemOrder.Secondary};
            var searchItem = new ToolbarItem { Text = SearchItem, Icon = "search.png", Order = ToolbarItemOrder.Secondary};
            var settingsItem = new ToolbarItem { Text = SettingsItem, Icon = "settings.png", Order = ToolbarItemOrder.Secondary};

            // A new list is made on each call, so a binding that compares references sees a
            // change.
            _toolbarItemsList = new List<ToolbarItem>();

            if (_folder != null && !string.IsNullOrEmpty(_folder.Base64EntryId))
            {
                // Buttons exist only for a contact folder with an entry id shown in the contacts
                // view. On iOS the list is searchItemChanged then searchItem; elsewhere it is just
                // searchItem. Every other case gives an empty toolbar.
                if (_folder.Type == ExchangeFolderType.Contact)
                {
                    if (_curViewDataPage == ViewDataPage.ViewContacts)
                    {
                        if (Device.RuntimePlatform == Device.iOS) {
                            _toolbarItemsList.Add(searchItemChanged);
                        }

                        _toolbarItemsList.Add(searchItem);
                    }
                }
            }

            foreach (var toolbarItem in _toolbarItemsList)
            {
                // Every item shares the one page command.
                toolbarItem.Command = _commandToolbarAction;
                // The parameter is the item's Text, which holds the action name.
                toolbarItem.CommandParameter = toolbarItem.Text;
            }

            OnPropertyChanged(FolderDataViewModel.ToolbarItemsProperty);
        }

        private void UpdateDisplayActionsList()
        {
            if (Folder == null)
                return;
            
            var dispActViewSubfolders = new DisplayAction { Title = "Subfolders", Name = "viewSubfolders" };
            // The title text depends on the folder type.
            var dispActViewContent = new DisplayAction { Title = FolderTypeUtils.GetViewContentText(Folder.Type), Name = "viewContent" };
            var dispActAddNewContact = new DisplayAction { Title = "Add New Contact", Name = "addNewContact" };
            var dispActMakeSyncSource = new DisplayAction { Title = "Make Sync Source", Name = "makeSyncSource" };
            var dispActSettings = new DisplayAction { Title = "Settings", Name = "viewSettings" };

            _displayActionsList = new List<DisplayAction>();
            if (_folder != null && !string.IsNullOrEmpty(_folder.Base64EntryId))
            {
                if (_folder.Type == ExchangeFolderType.Contact || _folder.Type == ExchangeFolderType.Mail)
                {
                    // Content views offer a Subfolders entry, disabled when the folder has none;
                    // the subfolder view offers the content entry instead.
                    if (_curViewDataPage == ViewDataPage.ViewContacts || _curViewDataPage == ViewDataPage.ViewMail) {
                        dispActViewSubfolders.IsDisabled = !_folder.HasSubfolders;
                        _displayActionsList.Add(dispActViewSubfolders);
                    }
                    else if (_curViewDataPage == ViewDataPage.ViewSubfolders) {
                        _displayActionsList.Add(dispActViewContent);
                    }

                    if (Device.RuntimePlatform == Device.iOS) {
                        // On iOS, Add New Contact stays disabled until permissions have loaded and
                        // allow creating items. On other platforms it stays enabled.
                        dispActAddNewContact.IsDisabled = _folder.FolderPermission == null || !_folder.FolderPermission.CanCreateItems;
                    }
                    // Mail folders never get Add New Contact. For example, a contact folder in
                    // ViewSubfolders on iOS before permissions arrive gives View content, a
                    // disabled Add New Contact, and Settings if a user is signed in.
                    if (_folder.Type != ExchangeFolderType.Mail) {
                        _displayActionsList.Add(dispActAddNewContact);
                    }
                }
                else
                {
                    // Other folder types get only a disabled content entry.
                    dispActViewContent.IsDisabled = true;
                    _displayActionsList.Add(dispActViewContent);
                }

                // The sync entry needs both user sync rights and a folder that is eligible for
                // sync.
                if (SyncManager.IsUserSyncCan && SyncManager.IsSyncFolderAvailable(Folder))
                {
                    _displayActionsList.Add(dispActMakeSyncSource);
                }
            }

            // Settings is added whenever a user is present, even with no folder or entry id.
            if (CurrentApp.User != null) _displayActionsList.Add(dispActSettings);
        }

        public void UpdateListControls()
        {
            // Raises IsFoldersView and two further view-state names so bound list controls
            // re-evaluate.
            OnPropertyChanged("IsFoldersView");
            OnPropertyChanged("IsFoldersCurrentView");
            OnPropertyChanged("IsFoldersBackView");
        }

        public void UpdateViewMode(DisplayAction displayAction)
        {
            // For a mail folder, viewContent replaces the current page with a MailPage opened from
            // subfolders and leaves the view mode unchanged. Expects Folder to be set, since its
            // Type is read. Action names other than the two handled here are ignored.
            if(displayAction.Name == "viewContent" && _folder.Type == ExchangeFolderType.Mail){
                var mailList = new MailListViewModel(_folder);
            	App.CurrentApp.Replace(new MailPage(mailList, PageOpenContext.FromSubfolders), true);
            }else if (displayAction.Name == "viewContent")
            {
                CurViewDataPage = ViewDataPage.ViewContacts;
                UpdateInterface();
            }
            else if (displayAction.Name == "viewSubfolders")
            {
                CurViewDataPage = ViewDataPage.ViewSubfolders;
                UpdateInterface();

            }
        }
    }

    /// <summary>
    /// Holds one level of folder navigation: the folder, its subfolder and contact items, and the
    /// view that was shown.
    /// </summary>
    public class FolderPathData
    {
        public Folder Folder { get; set; }
            public List<DataItemList> SubFolders { get; set; }
        public List<DataItemList> ContactList { get; set; }
        public ViewDataPage ViewDataPage;
    }
}

/*
 * Drives a list of subfolders. It holds the rows in a batch observable collection, updates them in
 * place from new lists, and opens a folder's content when a row is tapped. The SubFolders setter
 * stores a list and runs DataItemList's border and sync-source checks on it under a lock. A tap
 * maps the folder type to a view mode and calls GoToFolderContent. That method pushes a contact,
 * calendar, mail or generic folder page, depending on the type and whether the folder has
 * subfolders. The swipe offset depends on whether the swipe item is visible and whether the user
 * may sync.
 */
using System.Collections.Generic;
using QuabeRia.Apps.Common.Pages.Appointments.Calendar;
using QuabeRia.Apps.Common.ViewModel.Appointments.Calendar;
using Xamarin.Forms;
using QuabeRia.Apps.Common.Pages;
using QuabeRia.Apps.Common.Pages.Folders;
using QuabeRia.Apps.Common.ViewModel.MailList;
using System;
using QuabeRia.Apps.Common.Utils;
using Log = QuabeRia.Apps.Common.Utils.Log;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Appointments;
using QuabeRia.Apps.Common.Models.Enums;
using QuabeRia.Apps.Common.Views;
using ListDiff;




namespace QuabeRia.Apps.Common.ViewModel
{
    public class SubFoldersViewModel : BaseViewModel
    {
        #region Consts
        public const string LoadFoldersCommandKey = "LoadFoldersCommand";
        #endregion
        #region Constructors
        public SubFoldersViewModel(ViewDataPage viewDataPage = ViewDataPage.ViewSubfolders)
        {
            _viewDataPage = viewDataPage;
        }
		#endregion Constructors

        #region Private Methods
        /// <summary>
        /// Runs on the main thread because DataSource is bound to the UI. Items are paired by
        /// Folder.Base64EntryId, so the collection is edited in place rather than replaced; a
        /// matched row then takes the new item, which carries the new name and marks. A failure,
        /// including a null Folder, is only logged.
        /// </summary>
        public void SetNewItems(List<DataItemList> dataItemLists)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                try
                {
                    DataSource.MergeInto(dataItemLists, (x, y) => x.Folder.Base64EntryId == y.Folder.Base64EntryId);
                    // Replacement is by index, so it relies on the merge leaving DataSource in the
                    // same order and length as the new list. Items that are already the same are
                    // not assigned again.
                    for (int i = 0; i < dataItemLists.Count; i++)
                        if (DataSource[i] != dataItemLists[i]) DataSource[i] = dataItemLists[i];
                }
                catch (Exception ex)
                {
                    Log.D("SubFolderViewModel", ex.ToString());
                }
            });
        }
        #endregion Methods


        #region PublicEvents

        public event EventHandler ExecuteMakeSyncSourceStartedEvent;
        #endregion

        #region Fields

		private BatchObservableCollection<DataItemList> _dataSource = new BatchObservableCollection<DataItemList>();

        private bool _isSwipeItemVisible = true;

        private Folder _folder;
        private ViewDataPage _viewDataPage;
        private List<DataItemList> _subFolders;
        private Command<DataItemList> _ViewContentCommand;
        private Command<DataItemList> _MakeSyncSourceCommand;
        #endregion Fields

        #region Properties

        /// <summary>
        /// The width of one swipe label, used to size the swipe offset.
        /// </summary>
        public double SwipeLabelWidth { get => 70; }

        public Thickness SwipeOffset {
            get {
                double offset = 0;
                if (_isSwipeItemVisible)
                {
                    // Two labels show when the user may sync, and one when not. A visible swipe
                    // item gives a right margin of 140 or 70, and a hidden one gives 0.
                    offset = SyncManager.IsUserSyncCan ? SwipeLabelWidth * 2 : SwipeLabelWidth;
                }
                return new Thickness(0, 0, offset, 0);
            }
        }
        public bool IsSwipeItemVisible {
            get {
                return _isSwipeItemVisible;
            }
            set {
                _isSwipeItemVisible = value;
                OnPropertyChanged();
                // SwipeOffset is derived from the visibility flag, so bound views must also be
                // told that it changed.
                OnPropertyChanged(nameof(SwipeOffset));
            }
        }

        public BatchObservableCollection<DataItemList> DataSource
        {
            get => _dataSource;
            private set
            {
                _dataSource = value;
                OnPropertyChanged();
            }
        }

        #region Event Subscribe Methods

        public override void SubscribeEvents()
        {
            base.SubscribeEvents();
        }
        public override void UnSubscribeEvents()
        {
            base.UnSubscribeEvents();
        }
        #endregion Event Subscribe Methods

        public override void UpdateControls()
        {
            // SwipeOffset also reads SyncManager.IsUserSyncCan, which this class does not watch,
            // so callers refresh it here.
            OnPropertyChanged(nameof(SwipeOffset));
        }


        public Command<DataItemList> ViewContentCommand
        {
            // The command is created on first access and the same instance is returned afterwards.
            get => _ViewContentCommand ?? (_ViewContentCommand = new Command<DataItemList>(ExecuteViewContentCommand));
        }

        public Command<DataItemList> MakeSyncSourceCommand
        {
            get => _MakeSyncSourceCommand ?? (_MakeSyncSourceCommand = new Command<DataItemList>(ExecuteMakeSyncSourceCommand));
        }

        public Folder Folder
        {
            get
            {
                return _folder;
            }
            set
            {
                _folder = value;
                OnPropertyChanged();
            }
        }

        public List<DataItemList> SubFolders
        {
            get
            {
                return _subFolders;
            }
            set
            {
                // The lock covers only the assignment and the two checks. The change notification
                // is raised after the lock is released.
                lock (_lockObject)
                {
                    _subFolders = value;

                    DataItemList.CheckBorders(_subFolders);
                    DataItemList.CheckSyncSourceItem(_subFolders);
                }

                OnPropertyChanged();
            }

        }
        #endregion Properties

        #region Command Realisation
        async void ExecuteViewContentCommand(DataItemList folderItem)
        {
            // Taps are ignored while busy or when no item or folder is given.
            if (IsBusy || folderItem == null || folderItem.Folder == null)
                return;

            // The page choice and navigation are posted to the main thread.
            Device.BeginInvokeOnMainThread(() =>
            {
                var viewDataPage = ViewDataPage.ViewContacts;

                // Appointment, Contact and Mail map to their own modes. Any other type keeps the
                // ViewContacts default.
                switch (folderItem.Folder.Type)
                {
                    case ExchangeFolderType.Appointment:
                        viewDataPage = ViewDataPage.ViewCalendar;
                        break;
                    case ExchangeFolderType.Contact:
                        viewDataPage = ViewDataPage.ViewContacts;
                        break;
                    case ExchangeFolderType.Mail:
                        viewDataPage = ViewDataPage.ViewMail;
                        break;
                }

                // For a mail folder the mode is ViewMail, so GoToFolderContent opens the mail list
                // even when the folder has subfolders.
                GoToFolderContent(folderItem.Folder, viewDataPage);
            });
        }

        private void ExecuteMakeSyncSourceCommand(DataItemList folderItem)
        {
            if (folderItem == null || folderItem.Folder == null)
                return;

            // The item is handed to the shared SyncManager command, which does the actual work.
            SyncManager.MakeSyncSourceCommand.Execute(folderItem);
        }

        public async void GoToFolderContent(Folder folder, ViewDataPage viewDataPage)
        {

            // Calls made while busy or without a folder are ignored.
            if (IsBusy || folder == null)
                return;

            try
            {
                var oldPage = App.CurrentPage;

                if (folder.Type == ExchangeFolderType.Contact)
                {
                    await CurrentApp.PushAsync(new FolderDataPage(folder, viewDataPage), false);
                }
                else if (folder.Type == ExchangeFolderType.Appointment)
                {

                    await CurrentApp.PushAsync(
                        new CalendarPage(
                            folder,
                            new CalendarViewModel(folder, folder.HasSubfolders && viewDataPage == ViewDataPage.ViewSubfolders, CalendarViewMode.MonthView)
                        ),
                        true
                    );
                }
                else if (folder.Type == ExchangeFolderType.Mail && (!folder.HasSubfolders || viewDataPage == ViewDataPage.ViewMail))
                {
                    var viewModel = new MailListViewModel(folder);

                    await CurrentApp.PushAsync(new MailPage(viewModel, PageOpenContext.FromPublicFolders), true);
                }
                else
                {
                    // Handles folder types other than Contact, Appointment and Mail, and mail
                    // folders that show their subfolders.
                    await CurrentApp.PushAsync(new FolderDataPage(folder), false);
                }
            }
            catch (Exception ex)
            {
                // Navigation errors are logged here, so they do not leave this async void method.
                Log.Error(ex);
            }
        }

        #endregion Command Realisation
    }
}

/*
 * Lists the subfolders of one folder in a Telerik list view, building the rows from the app's
 * folder cache. Cache data is read on a worker thread, filtered by folder type, wrapped in
 * DataItemList rows and assigned to SubFolders. That setter marks borders and the sync-source row
 * under a lock, then hands the rows to the view model. UpdateCtrlVisibility switches between the
 * loading indicator, the "Empty folder" label and the list on the main thread. Handlers for app
 * timer, SyncManager and cache events are attached in OnAppearing and detached in OnDisappearing.
 * A tap only records the folder and disables the list; the next app timer tick performs the
 * navigation.
 */
using QuabeRia.Apps.Common.Cache;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Enums;
using QuabeRia.Apps.Common.Pages;
using QuabeRia.Apps.Common.Pages.Folders;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.Views;
using QuabeRia.Apps.Common.Views.Base;
using QuabeRia.Apps.Common.ViewModel;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using Telerik.XamarinForms.DataControls.ListView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AsyncAwaitBestPractices.MVVM;
using System.Threading.Tasks;

namespace QuabeRia.Apps.Common.Pages.Folders
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class SubFoldersView : SubFoldersViewXaml
	{
		/// <summary>
		/// Folder whose subfolders are shown; it is the cache key, and cache updates are matched to
		/// it by Base64EntryId.
		/// </summary>
		private Folder _folder = null;
		/// <summary>
		/// Written by a tap and consumed, then cleared, by the next timer tick.
		/// </summary>
		private Folder _tappedFolder = null;
		/// <summary>
		/// Taps that come less than 500 ms after the previous tap are dropped.
		/// </summary>
		private DateTime _lastTappedDT = DateTime.Now;

		/// <summary>
		/// Write-only; it updates the view model and starts a background visibility update that is
		/// not awaited.
		/// </summary>
		public Folder Folder { set {
				if (ViewModel != null) ViewModel.Folder = value;
				_folder = value;
				_ = UpdateCtrlVisibilityAsync();
			} }

		private List<DataItemList> _subFolders = null;
		public List<DataItemList> SubFolders
		{
			get => _subFolders;

			private set
			{
				// Replacing the list and marking its borders and sync-source row happen together
				// under _lock; the view model is updated outside the lock.
				lock (_lock)
				{
					_subFolders = value;
					DataItemList.CheckBorders(_subFolders);
					DataItemList.CheckSyncSourceItem(_subFolders);
				}

				ViewModel?.SetNewItems(value);
			}
		}

		public event EventHandler PullToRefreshEvent;
		public event EventHandler RefreshDataEvent;

		public SubFoldersView()
		{
			InitializeComponent();
			// The view model is created for the ViewSubfolders page kind, which is the same kind
			// later passed to GoToFolderContent.
			BindingContext = new SubFoldersViewModel(ViewDataPage.ViewSubfolders);

			listView.ItemTapped += FolderItemTapped;
			listView.ItemSwipeStarting += ListView_ItemSwipeStarting;
			listView.ItemSwipeCompleted += ListView_ItemSwipeCompleted;

			listView.RefreshRequested += ListView_RefreshRequested;
			listView.SelectionChanged += ListView_SelectionChanged;
			listView.SelectionMode = SelectionMode.Single;

			listView.ItemStyle.BackgroundColor = Const._Const.LISTVIEW_BACK_COLOR;
			listView.SelectedItemStyle.BackgroundColor = Const._Const.LISTVIEW_BORDER_COLOR;
			listView.PressedItemStyle.BackgroundColor = Const._Const.LISTVIEW_BORDER_COLOR;

			noDataLabel.Font = Font.SystemFontOfSize(Const._Const.LISTVIEW_FONT_SIZE, FontAttributes.Italic);
			noDataLabel.Text = "Empty folder";
		}

		public override void OnAppearing()
		{
			base.OnAppearing();

			// Each subscription here has a matching removal in OnDisappearing, so hidden views
			// receive no timer, sync or cache events.
			CurrentApp.AppTimerEvent += CurrentApp_AppTimerEvent;
			SyncManager.ExecuteMakeSyncSourceStartedEvent += CurrentApp_ExecuteMakeSyncSourceStartedEvent;
			SyncManager.ExecuteMakeSyncSourceFinishedEvent += CurrentApp_ExecuteMakeSyncSourceFinishedEvent;
			CacheApp.Cache.SyncSubFoldersUpdatedEvent += Cache_SyncSubFoldersUpdatedEvent;

			// Runs on the thread pool and is not awaited.
			UpdateSubFoldersAsync();
		}

		public override void OnDisappearing()
		{
			base.OnDisappearing();

			if (listView.SelectedItems != null)
			{
				listView.SelectedItems.Clear();
			}

			listView.EndItemSwipe(false);

			CurrentApp.AppTimerEvent -= CurrentApp_AppTimerEvent;
			SyncManager.ExecuteMakeSyncSourceStartedEvent -= CurrentApp_ExecuteMakeSyncSourceStartedEvent;
			SyncManager.ExecuteMakeSyncSourceFinishedEvent -= CurrentApp_ExecuteMakeSyncSourceFinishedEvent;
			CacheApp.Cache.SyncSubFoldersUpdatedEvent -= Cache_SyncSubFoldersUpdatedEvent;
		}

		private void CurrentApp_AppTimerEvent(object sender, EventArgs e)
		{
			// Clears _tappedFolder before navigating, so each accepted tap navigates only once;
			// this also re-enables the list that FolderItemTapped disabled.
			if (_tappedFolder != null)
			{
				var folder = _tappedFolder;
				_tappedFolder = null;
				Device.BeginInvokeOnMainThread(() =>
				{
					listView.IsEnabled = true;

					ViewModel?.GoToFolderContent(folder, ViewDataPage.ViewSubfolders);
				});
			}
		}

		private void Cache_SyncSubFoldersUpdatedEvent(SyncUpdatedData updatedData)
		{
			// Reacts only to updates for the folder currently shown.
			if (_folder != null && updatedData != null && updatedData.Folder != null &&_folder.Base64EntryId == updatedData.Folder.Base64EntryId)
			{
				_folder.HasSubfolders = updatedData.Folder.HasSubfolders;
				var folderCache = CacheApp.Cache.GetFolderCache(_folder);
				// The refresh spinner keeps running only while the cache is still syncing folders
				// for a pull-to-refresh; in every other case it is ended.
				var isPullToRefresh = folderCache.IsSyncFolders && updatedData.IsPullToRefresh;

				UpdateSubFolders(folderCache.ListSubFolder);
				UpdateCtrlVisibility(folderCache);

				Device.BeginInvokeOnMainThread(() =>
				{
					if (!isPullToRefresh)
					{
						listView.EndRefresh(false);
					}
				});
			}
		}

		private Task UpdateCtrlVisibilityAsync() => Task.Run(() =>
		{
			var folderCache = CacheApp.Cache.GetFolderCache(_folder);
			if (folderCache != null)
			{
				UpdateCtrlVisibility(folderCache);
			}
		});

		private void UpdateCtrlVisibility(FolderCache folderCache) => Device.BeginInvokeOnMainThread(() =>
		{
			// Loading means a folder sync is running and no subfolders are cached yet. For
			// example, IsSyncFolders set with 0 cached items shows the indicator and hides the
			// empty label.
			var isLoading = folderCache.IsSyncFolders && (folderCache.ListSubFolder == null || folderCache.ListSubFolder.Count == 0);
			if (isLoading)
			{
				loadingIndicator.IsVisible = true;
				noDataCtnr.IsVisible = false;
			}
			else
			{
				loadingIndicator.IsVisible = false;

				// If the folder is flagged as having no subfolders, the empty label is shown
				// whatever the list holds. Otherwise the list count decides: 0 rows shows the
				// label on a transparent background, 3 rows hides it on white.
				if (_folder != null && !_folder.HasSubfolders)
				{
					noDataCtnr.IsVisible = true;
					listView.BackgroundColor = Color.Transparent;
				}
				else if (_subFolders != null)
				{
					noDataCtnr.IsVisible = _subFolders.Count == 0;
					listView.BackgroundColor = _subFolders.Count > 0 ? Color.White : Color.Transparent;
				}
			}
		});

		public override void Resume()
		{
			base.Resume();

			UpdateSubFoldersAsync();
		}

		public override void Clear()
		{
			base.Clear();
			Sleep();
			listView.EndRefresh(false);
		}

		/// <summary>
		/// Runs on the thread pool; UI changes go through UpdateCtrlVisibility, which posts to the
		/// main thread.
		/// </summary>
		private Task UpdateSubFoldersAsync() => Task.Run(() => 
		{
			var folderCache = CacheApp.Cache.GetFolderCache(_folder);
			UpdateSubFolders(folderCache.ListSubFolder);
			UpdateCtrlVisibility(folderCache);
		});
		private void UpdateSubFolders(List<Folder> listFolders)
		{
			// A null cache list becomes an empty one, so SubFolders is set to an empty list rather
			// than null.
			if (listFolders == null)
			{
				listFolders = new List<Folder>();
			}
			var listFoldersTemp = new List<DataItemList>();

			foreach (var folder in listFolders)
			{
				if (IsFolderVisible(folder))
				{
					// Each row's swipe distance is capped at the view model's SwipeLabelWidth.
					listFoldersTemp.Add(new DataItemList { Folder = folder, MaxSwipeOffset = ViewModel.SwipeLabelWidth });
				}
			}

			SubFolders = listFoldersTemp;
		}

		private bool IsFolderVisible(Folder folder)
		{
			if (folder == null) return false;
			// Contact, Appointment, Custom, Notes and Mail folders are listed; every other type
			// and null are hidden.
			switch (folder.Type)
			{
				case ExchangeFolderType.Contact:
				case ExchangeFolderType.Appointment:
				case ExchangeFolderType.Custom:
				case ExchangeFolderType.Notes:
				case ExchangeFolderType.Mail:
					return true;
			}
			return false;
		}
		private void CurrentApp_ExecuteMakeSyncSourceStartedEvent(object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				listView.EndItemSwipe(false);

				// Recomputes borders on a new list that copies the current ItemsSource.
				DataItemList.CheckBorders(new List<DataItemList>((IEnumerable<DataItemList>)listView.ItemsSource));
			});
		}

		private void CurrentApp_ExecuteMakeSyncSourceFinishedEvent(object sender, EventArgs e)
		{
			if (SyncManager.SyncSourceFolderItem != null)
			{
				// Re-marks the sync-source row only after SyncManager has one set.
				DataItemList.CheckSyncSourceItem(SubFolders);
			}
		}

		private void ListView_SelectionChanged(object sender, NotifyCollectionChangedEventArgs e)
		{

		}

		public void RefreshData(bool isPullToRefresh = false)
		{
			// Only raises RefreshDataEvent with null args; the subscriber does the actual loading.
			RefreshDataEvent?.Invoke(this, null);
		}

		private void ListView_RefreshRequested(object sender, PullToRefreshRequestedEventArgs e)
		{
			// Forwards the pull gesture to the owner through PullToRefreshEvent.
			PullToRefreshEvent?.Invoke(this, null);
		}

		private void ViewModel_ExecuteLoadFoldersFinishedEvent(object sender, EventArgs e)
		{
			Device.BeginInvokeOnMainThread(() =>
			{
				listView.EndRefresh(false);
			});
		}

		private void ListView_ItemSwipeStarting(object sender, ItemSwipeStartingEventArgs e)
		{
			var folderData = e.Item as DataItemList;
			var folder = folderData.Folder;
			if (folder == null) return;

			if (Device.RuntimePlatform == Device.iOS)
			{
				// On iOS a folder that cannot be swiped cancels the swipe; on Android the swipe
				// goes ahead, but the swipe item's visibility follows CanSwipe.
				e.Cancel = !SyncManager.CanSwipe(folder);
			}
			else if (Device.RuntimePlatform == Device.Android)
			{
				ViewModel.IsSwipeItemVisible = SyncManager.CanSwipe(folder);
			}
		}

		private void ListView_ItemSwipeCompleted(object sender, ItemSwipeCompletedEventArgs e)
		{
			if (Device.RuntimePlatform == Device.iOS)
			{
				listView.SelectedItems?.Clear();
			}
		}

		private void FolderItemTapped(object sender, ItemTapEventArgs e)
		{
			var folderData = e.Item as DataItemList;
			var delay = DateTime.Now - _lastTappedDT;
			_lastTappedDT = DateTime.Now;
			// The timestamp is updated even for rejected taps. Taps at 1000, 1300, 1600 and 2200
			// ms accept only the first and the last, because each of the middle two comes 300 ms
			// after the previous tap.
			if (folderData == null || folderData.Folder == null || delay.TotalMilliseconds < 500) return;

			// The list stays disabled until CurrentApp_AppTimerEvent picks up the folder and
			// re-enables it.
			listView.IsEnabled = false;
			_tappedFolder = folderData.Folder;
		}
		public void MakeSyncFolder(Folder folder)
		{
			if (folder == null) return;
			// Wraps the folder in a DataItemList so it goes through the same MakeSyncSourceCommand
			// that list rows use.
			ViewModel?.MakeSyncSourceCommand.Execute(new DataItemList { Folder = folder });
		}
	}

	public abstract class SubFoldersViewXaml : ModelBoundContentView<SubFoldersViewModel> { }
}

/*
 * Tracks a server-side sync for the current user and exposes it to the UI through bindable
 * properties and commands. SyncStartCommand asks the service to start a sync; while a sync is
 * processing and started, the app timer fires SyncProgressCommand at most once per 20 seconds, and
 * a completed or null progress reply clears processing. The profile-loaded event seeds the state
 * from the user record. MakeSyncSourceCommand sets a folder as the sync source, raising started
 * and finished events around the request. IsSyncProcessing reads false whenever the user is null
 * or locked out.
 */
using System;
using Xamarin.Forms;
using System.Collections.Generic;
using QuabeRia.Apps.Common;
using QuabeRia.Apps.Common.Cache;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Views;
using QuabeRia.Apps.Common.Models.Enums;

namespace QuabeRia.Apps.Common.Utils
{
	public class SyncManager : CommandHandlerView
	{
		/// <summary>
		/// Raised on every IsSyncProcessing assignment, even when the value did not change.
		/// </summary>
		public event EventHandler IsSyncProcessingChangedEvent = null;

		private bool _isSyncProcessing = false;
		private bool _isSyncStarted = false;
		private bool _isSyncProgressExecute = false;
		private string _syncProgressMessage = "";
		private Command _syncStartCommand;
		private Command _syncProgressCommand;
		private Command<DataItemList> _MakeSyncSourceCommand;
		private DataItemList _syncSourceFolderItem;

		/// <summary>
		/// Together with _syncProgressIntervalSeconds this throttles polling; the first poll can
		/// come 20 seconds after construction.
		/// </summary>
		private DateTime _lastSyncProgressDT = DateTime.Now;
		private int _syncProgressIntervalSeconds = 20;

		public SyncManager() : base()
		{
		}

		public override void Init()
		{
			base.Init();

			// Subscribing here, removing in Sleep and re-adding in Resume keeps one handler pair
			// attached while these calls stay balanced.
			SubscribeEvents();
		}

		public override void Sleep()
		{
			base.Sleep();

			UnSubscribeEvents();
		}

		public override void Resume()
		{
			base.Resume();

			SubscribeEvents();
		}

		public override void SubscribeEvents()
		{
			base.SubscribeEvents();

			CurrentApp.AppTimerEvent += AppTimerEventHandler;
			CurrentApp.LoadProfileFinishedEvent += CurrentApp_LoadProfileFinishedEvent;
		}

		public override void UnSubscribeEvents()
		{
			base.UnSubscribeEvents();

			CurrentApp.AppTimerEvent -= AppTimerEventHandler;
			CurrentApp.LoadProfileFinishedEvent -= CurrentApp_LoadProfileFinishedEvent;
		}

		void CurrentApp_LoadProfileFinishedEvent(object sender, EventArgs e)
		{
			if (CurrentApp.User != null && IsUserSyncCan)
			{
				// Both flags follow the server's running state; setting IsSyncProcessing false
				// also clears IsSyncStarted.
				IsSyncProcessing = IsSyncStarted = CurrentApp.User.SyncRunning;
				SyncProgressMessage = CurrentApp.User.SyncStatus;

				OnPropertyChanged(nameof(IsUserSyncCan));
			}
		}

		void AppTimerEventHandler(object sender, EventArgs e)
		{
			if (IsUserSyncCan && IsSyncProcessing && IsSyncStarted)
			{
				// Strict greater-than: a tick exactly 20.0 s after the last poll waits for the
				// next tick.
				if ((DateTime.Now - _lastSyncProgressDT).TotalSeconds > _syncProgressIntervalSeconds)
				{
					_lastSyncProgressDT = DateTime.Now;

					SyncProgressCommand.Execute(null);
				}
			}
		}

		public bool CanSwipe(Folder folder)
		{
			if (folder == null)
				return false;

			// True for Contact, Appointment or Mail folders and false for any other type.
			return !(folder.Type != ExchangeFolderType.Contact && folder.Type != ExchangeFolderType.Appointment) || folder.Type == ExchangeFolderType.Mail;
		}

		public bool IsSyncFolderAvailable(Folder folder)
		{
			if (folder == null)
				return false;

			return folder.Type == ExchangeFolderType.Contact || folder.Type == ExchangeFolderType.Appointment;
		}

		public bool IsSyncSourceFolder(Folder folder)
		{
			Folder SelectedFolder = null;
			// Reads the shared app instance's SyncManager, not this instance. A null folder throws
			// only when a source folder is selected.
			DataItemList FolderItem = App.CurrentApp.SyncManager.SyncSourceFolderItem;
			if (FolderItem != null)
				SelectedFolder = FolderItem.Folder;
			return (SelectedFolder != null && folder.Base64EntryId == SelectedFolder.Base64EntryId);
		}

		public string GetSyncSourceFolderIcon(Folder folder)
		{
			if (folder == null)
				return "";

			return (folder.Type == ExchangeFolderType.Contact) ? "contact_folder_synced.png" : ((folder.Type == ExchangeFolderType.Appointment) ? "calendar_folder_sync.png" : "folder.png");
		}

		public DataItemList SyncSourceFolderItem
		{
			set
			{
				_syncSourceFolderItem = value;
				// Assigning null stores it but raises no change notification, so bindings are not
				// told of the reset.
				if (_syncSourceFolderItem != null)
				{
					OnPropertyChanged("SyncSourceFolderItem");
				}
			}
			get
			{
				return _syncSourceFolderItem;
			}
		}

		public bool IsUserSyncCan
		{
			get
			{
				return (CurrentApp.User != null ? !CurrentApp.User.IsLockedOut : false);
			}
		}

		public bool IsSyncProcessing
		{
			set
			{
				// Setting true while the user cannot sync stores false instead.
				if (IsUserSyncCan)
				{
					_isSyncProcessing = value;

					if (!_isSyncProcessing) {
						IsSyncStarted = false;
					}
				}
				else
				{
					_isSyncProcessing = false;
				}
				OnPropertyChanged();
				OnPropertyChanged("ViewButtonVisible");

				IsSyncProcessingChangedEvent?.Invoke(this, null);
			}
			get
			{
				return _isSyncProcessing && IsUserSyncCan;
			}
		}

		public bool ViewButtonVisible
		{
			get
			{
				// Only iOS hides the button for a user who cannot sync.
				if (!IsUserSyncCan && Device.RuntimePlatform == Device.iOS)
					return false;

				return true;
			}
		}

		public bool IsSyncStarted
		{
			set
			{
				_isSyncStarted = value;
			}
			get
			{
				return _isSyncStarted;
			}
		}

		public bool IsSyncProgressExecute
		{
			set
			{
				_isSyncProgressExecute = value;
			}
			get
			{
				return _isSyncProgressExecute;
			}
		}

		public string SyncProgressMessage
		{
			set
			{
				_syncProgressMessage = value;
				OnPropertyChanged();
			}
			get
			{
				return _syncProgressMessage;
			}
		}

		public Command SyncStartCommand
		{
			get { return _syncStartCommand ?? (_syncStartCommand = new Command(SyncStartCommandAction)); }
		}

		/// <summary>
		/// Ignored while a sync is processing. On a failed start or an exception processing is reset,
		/// so the user can start again.
		/// </summary>
		async void SyncStartCommandAction()
		{
			if (IsSyncProcessing)
				return;

			try
			{
				IsSyncProcessing = true;
				SyncProgressMessage = "";

				var SyncStartCommandKey = "SyncStartCommand";

				// The returned request's CancelToken supplies the token for the service call; the
				// entry is removed only when no exception occurs.
				CommandRequest commandRequest = AddCommandRequest(SyncStartCommandKey, SyncStartCommand);
				var _cancelToken = commandRequest.CancelToken;

				IMeService meService =  Http.Services.ServiceFactory.CreateMeService();
				var res = await meService.SyncStart(_cancelToken.Token);
				// A null reply resets processing so the user can retry; a non-null reply marks the
				// sync started, which lets the timer begin polling.
				if (res != null)
				{
					IsSyncStarted = true;

					SyncProgressMessage = res.Message;

					if (res.ManualSyncLimited)
					{
						await CurrentApp.MainPage.DisplayAlert(string.Empty, "Your Organization has exceeded the limit of free QuabeRia Users. You will not be able to sync any new contact lists. Please contact your email administrator about implementing a centralized contact solution.", "OK");
					}

				}
				else
					IsSyncProcessing = false;

				RemoveCommandRequest(SyncStartCommandKey);
			}
			catch (Exception ex)
			{
				IsSyncProcessing = false;

				Log.Error(ex);
			}
		}

		public Command SyncProgressCommand
		{
			get { return _syncProgressCommand ?? (_syncProgressCommand = new Command(SyncProgressCommandAction)); }
		}

		async void SyncProgressCommandAction()
		{
			// Drops timer ticks that arrive while a poll is still awaiting the service; finally
			// clears the guard.
			if (IsSyncProgressExecute)
				return;

			try
			{
				IsSyncProgressExecute = true;

				var SyncProgressCommandKey = "SyncProgressCommand";

				CommandRequest commandRequest = AddCommandRequest(SyncProgressCommandKey, SyncProgressCommand);
				var _cancelToken = commandRequest.CancelToken;

				IMeService meService =  Http.Services.ServiceFactory.CreateMeService();
				var res = await meService.GetSyncProgress(_cancelToken.Token);			
				// Completion ends processing; otherwise a message updates the text, and the limit
				// alert appears only when the message is empty.
				if (res == null || res.Completed)
				{
					IsSyncProcessing = false;
				}
				else if (!String.IsNullOrEmpty(res.Message))
				{
					SyncProgressMessage = res.Message;
				} else if (res.ManualSyncLimited)
				{
					await CurrentApp.MainPage.DisplayAlert(string.Empty, "Your Organization has exceeded the limit of free QuabeRia Users. You will not be able to sync any new contact lists. Please contact your email administrator about implementing a centralized contact solution.", "OK");
				}
				
				RemoveCommandRequest(SyncProgressCommandKey);
			} 
			catch (Exception ex)
			{
				// A failed poll leaves processing on, so the next interval polls again.
				Log.Error(ex);
			}
			finally
			{
				IsSyncProgressExecute = false;
			}
		}

		public event EventHandler ExecuteMakeSyncSourceStartedEvent;

		public void OnExecuteMakeSyncSourceStarted()
		{
			ExecuteMakeSyncSourceStartedEvent?.Invoke(null, null);
		}

		public event EventHandler ExecuteMakeSyncSourceFinishedEvent;

		public void OnExecuteMakeSyncSourceFinished()
		{
			ExecuteMakeSyncSourceFinishedEvent?.Invoke(null, null);
		}

		public Command<DataItemList> MakeSyncSourceCommand
		{
			get { return _MakeSyncSourceCommand ?? (_MakeSyncSourceCommand = new Command<DataItemList>(ExecuteMakeSyncSourceCommand)); }
		}

		async void ExecuteMakeSyncSourceCommand(DataItemList folderItem)
		{
			// A missing item or folder is ignored without raising either event.
			if (folderItem == null || folderItem.Folder == null)
				return;

			try
			{
				OnExecuteMakeSyncSourceStarted();

				folderItem.IsMakeSyncProcessing = true;

				var MakeSyncSourceCommandKey = "MakeSyncSourceCommand";

				CommandRequest commandRequest = AddCommandRequest(MakeSyncSourceCommandKey, MakeSyncSourceCommand, folderItem);
				var _cancelToken = commandRequest.CancelToken;

				SourceFolder sourceFolder = new SourceFolder() { 
					Base64EntryIdPath = new List<String>() { folderItem.Folder.Base64EntryId },
					FolderNamePath = new List<String>() { folderItem.Folder.Name },
					ExchangeFolderType = folderItem.Folder.Type
				};

				IMeService meService =  Http.Services.ServiceFactory.CreateMeService();
				User User = await meService.SetSourceFolder(sourceFolder, _cancelToken.Token);
				// The folder becomes the source only when the returned user confirms the same
				// entry id; otherwise the previous selection stays.
				if (User != null && User.SourceBase64EntryId == folderItem.Folder.Base64EntryId) {

					SyncSourceFolderItem = folderItem;
				}
					
				OnExecuteMakeSyncSourceFinished();
				RemoveCommandRequest(MakeSyncSourceCommandKey);
			}
			catch (Exception ex)
			{
				// The finished event fires on both paths so each started event gets a matching
				// end.
				OnExecuteMakeSyncSourceFinished();
				Log.Error(ex);
			}
			finally
			{
				// Resets the item's busy flag even after an exception.
				folderItem.IsMakeSyncProcessing = false;
			}
		}
	}
}

/*
 * Holds a contact and its folder, and deletes that contact through the contact repository when the
 * lazily created DeleteContactCommand runs. A delete sets IsBusy, registers a command request to
 * get its cancel token, awaits the removal, raises ContactUpdatedFinisedEvent with the result,
 * then unregisters the request; IsBusy is cleared in finally.
 */
using System;
using System.Threading; //CancellationTokenSource
using QuabeRia.Apps.Common.Models; //commands
using QuabeRia.Apps.Common.Models.Data;
using QuabeRia.Apps.Common.Services.Contacts;
using QuabeRia.Apps.Common.Utils;

using Xamarin.Forms; //Command

namespace QuabeRia.Apps.Common.ViewModel.Contact
{
	public class BaseContactViewModel : BaseViewModel
	{
		protected readonly Folder Folder;

		public virtual ContactDetails ContactDetails { get; protected set; }

		public event EventHandler ContactUpdatedFinisedEvent = null;

		public BaseContactViewModel(Folder folder, ContactDetails contactDetails)
		{
			Folder = folder;
			ContactDetails = contactDetails;
		}

		private Command _DeleteContactCommand;
		public Command DeleteContactCommand
		{
			get { return _DeleteContactCommand ?? (_DeleteContactCommand = new Command(ExecuteDeleteContactCommand)); }
		}

		protected virtual void OnContactDeleteProgressStateChanged(bool isInProgress)
		{
			this.IsBusy = isInProgress;
		}

		private async void ExecuteDeleteContactCommand()
		{
			// Taps while a delete is running are ignored, so a second tap never starts a second
			// removal.
			if (Folder == null || ContactDetails == null || IsBusy) return;

			try
			{
				this.OnContactDeleteProgressStateChanged(true);

				var commandRequest = AddCommandRequest("DeleteContactCommand", DeleteContactCommand);
				CancellationTokenSource _cancelToken = commandRequest.CancelToken;
				string errorMessage = null;
				var contactRepo = ContactRepo.CreateContactRepo();

				try
				{
					await contactRepo.RemoveContactAsync(this.Folder, this.ContactDetails.UniqueId, _cancelToken.Token);
				}
				catch (ContactDeleteException ex)
				{
					// Only this exception type becomes a message for listeners; any other failure
					// is logged by the outer catch and raises no event.
					errorMessage = ex.Message;
				}

				// errorMessage stays null on success, so listeners tell success from failure by a
				// null Response.
				this.OnUpdateFinished(errorMessage, "delete");
				RemoveCommandRequest("DeleteContactCommand");
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
			finally
			{
				this.OnContactDeleteProgressStateChanged(false);
			}
		}

		protected void OnUpdateFinished(string message, string action)
		{
			ContactUpdatedFinisedEvent?.Invoke(this, new DataEventArgs { Response = message, ActionName = action });
		}
	}
}

/*
 * View model for editing an existing contact or creating a new one in a folder, built on the base
 * contact view model that supplies Folder, ContactDetails and the command-request bookkeeping.
 * Init first loads the available list fields through the contacts service and raises
 * ExecuteLoadAvailableListFieldsFinished when that ends. The edit and create commands take any
 * pending photo off the new details, send the details, and upload the photo in a second call only
 * when the first reported no error. Each then passes the resulting error text, empty or null on
 * success, to OnUpdateFinished. Loading is tracked by IsBusy, while saving and deleting are
 * tracked by IsCommandProcessing; both feed IsLoadingIndicator.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Cache;
using static QuabeRia.Apps.Common.Const;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Enums;
using QuabeRia.Apps.Common.Utils;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.ViewModel
{
	public class EditContactViewModel : Contact.BaseContactViewModel
    {
        /// <summary>
        /// Key under which the load request is registered and later removed; both calls must use
        /// the same string.
        /// </summary>
        public const string LoadAvailableListFieldsCommandKey = "LoadAvailableListFieldsCommand";

		private Command _LoadAvailableListFieldsCommand;
		private Command<ContactDetails> _EditContactCommand;
        private Command<ContactDetails> _CreateContactCommand;

        /// <summary>
        /// Starts as an empty instance so bindings never read null; it is replaced only when the
        /// service returns a non-null result.
        /// </summary>
        private AvailableListFields _availableListFields = new AvailableListFields();

        #region Events

        /// <summary>
        /// Raised from the finally block of the load, so listeners hear about success and failure
        /// alike; the sender is this view model and the args are null.
        /// </summary>
        public event EventHandler ExecuteLoadAvailableListFieldsFinished = null;

        #endregion

        public EditContactViewModel(Folder folder, ContactDetails contactDetails) : base(folder, contactDetails)
        {
        }

        /// <summary>
        /// Runs the base setup first, then starts the field load. Execute returns once the async
        /// void handler reaches its first await, so Init does not wait for the fields to arrive.
        /// </summary>
        public override void Init()
		{
			base.Init();
			LoadAvailableListFieldsCommand.Execute(null);
		}

        #region ControlsVisibility

        private bool _isCommandProcessing = false;

        /// <summary>
        /// True while either a field load or a save or delete runs; both setters raise a change for
        /// this name so one indicator follows both states.
        /// </summary>
        public bool IsLoadingIndicator => IsLoading || IsCommandProcessing;

        public bool IsCommandProcessing
        {
            get { return _isCommandProcessing; }
            set
            {
                _isCommandProcessing = value;
                // While processing, the indicator dims to 0.7 opacity over a grey backdrop; when
                // cleared it returns to 1 over transparent.
                OpacityIndicator = _isCommandProcessing ? 0.7 : 1;
                IndicatorBackColor = _isCommandProcessing ? Color.FromHex("#5d5d5d") : Color.Transparent;
                OnPropertyChanged("IsLoadingIndicator");
            }
        }

        /// <summary>
        /// Overridden only to add the IsLoadingIndicator notification to the base flag.
        /// </summary>
        public override bool IsBusy
        {
            get => base.IsBusy;
            set
            {
                base.IsBusy = value;
                 OnPropertyChanged("IsLoadingIndicator");
            }
        }

        private double _opacityIndicator = 1;
        public double OpacityIndicator
        {
            get { return _opacityIndicator; }
            set
            {
                _opacityIndicator = value;
                OnPropertyChanged("OpacityIndicator");
            }
        }

        private Color _indicatorBackColor = Color.Transparent;
        public Color IndicatorBackColor
        {
            get { return _indicatorBackColor; }
            set
            {
                _indicatorBackColor = value;
                OnPropertyChanged("IndicatorBackColor");
            }
        }

        #endregion

        /// <summary>
        /// The setter raises no change notification; code that needs the loaded value can wait for
        /// ExecuteLoadAvailableListFieldsFinished.
        /// </summary>
        public AvailableListFields AvailableListFields
        {
            get
            {
                return _availableListFields;
            }
            set
            {
                _availableListFields = value;
            }
        }

        #region DataCommandsFunctions

        public Command LoadAvailableListFieldsCommand
        {
            get
            {
                // Created once and cached, so AddCommandRequest and later callers always get the
                // same command instance.
                return _LoadAvailableListFieldsCommand ?? (_LoadAvailableListFieldsCommand = new Command(ExecuteLoadAvailableListFieldsCommand));
            }
        }


        private async void ExecuteLoadAvailableListFieldsCommand()
		{
			// Prevents overlapping loads: an Execute that arrives while a load is running returns
			// at once.
			if (IsBusy)
				return;

			try
			{
				IsBusy = true;

                CommandRequest commandRequest = AddCommandRequest(LoadAvailableListFieldsCommandKey, LoadAvailableListFieldsCommand);
                CancellationTokenSource _cancelToken = commandRequest.CancelToken;

                IContactsService contactsService = ServiceFactory.CreateContactService();
                var availableListFields = await contactsService.GetAvailableListFields(_cancelToken.Token);

                if (availableListFields != null)
                {
                    // A null result keeps the previous fields instead of clearing them.
                    AvailableListFields = availableListFields;
                }

                // Reached only when the call completes without throwing.
                RemoveCommandRequest(LoadAvailableListFieldsCommandKey);
            }
			catch (Exception ex)
			{
                Log.Error(ex);
			}
			finally
			{
                // Listeners are told first, then IsBusy stays true for another 250 ms, so a new
                // load cannot start during that window.
                ExecuteLoadAvailableListFieldsFinished?.Invoke(this, null);
                await Task.Delay(250);
                IsBusy = false;
            }
		}

        public Command<ContactDetails> EditContactCommand
        {
            get { return _EditContactCommand ?? (_EditContactCommand = new Command<ContactDetails>(ExecuteEditContactCommand)); }
        }

        private async void ExecuteEditContactCommand(ContactDetails contactDetailsNew)
        {
            // Editing needs the folder, the current contact and the new details. It is also
            // refused while a save or delete is already running.
            if (!(Folder != null && ContactDetails != null && contactDetailsNew != null) || IsCommandProcessing)
                return;

            try
            {
                IsCommandProcessing = true;

                CommandRequest commandRequest = AddCommandRequest("EditContactCommand", EditContactCommand);
                CancellationTokenSource _cancelToken = commandRequest.CancelToken;

                IContactsService contactsService = ServiceFactory.CreateContactService();
                // The photo bytes are taken off the details before sending, so the update carries
                // only the contact fields. The bytes are sent in a separate call.
                byte[] dataPhoto = contactDetailsNew.PhotoChange;
                contactDetailsNew.PhotoChange = null;
                // Task.Run moves the call off the calling thread. The returned text is treated as
                // an error message, with empty or null meaning success.
                var response = await Task.Run(() => contactsService.UpdateContact(Folder.Base64EntryId, ContactDetails.UniqueId, contactDetailsNew, _cancelToken.Token));

                // The response may come wrapped in double quotes. Trimming turns a quoted empty
                // string into "", so it counts as success.
                response = response?.Trim('"');

                // The photo is uploaded only if a photo was attached and the details update
                // reported no error. Otherwise the first error is passed on and the photo is not
                // sent.
                if (string.IsNullOrEmpty(response) && dataPhoto != null)
                {
                    response = await Task.Run(()=> 
                        contactsService.UpdateContactPhoto(Folder.Base64EntryId, ContactDetails.UniqueId, dataPhoto, _cancelToken.Token));

                    response = response?.Trim('"');
                }

                // The "edit" tag tells the handler which operation finished.
                OnUpdateFinished(response, "edit");

                RemoveCommandRequest("EditContactCommand");
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                // A failed call is reported like an error text from the server.
                OnUpdateFinished(ex.Message, "edit");
                RemoveCommandRequest("EditContactCommand");
            }
            finally
            {
                // Cleared in every outcome, so a later save or delete can run.
                IsCommandProcessing = false;
            }
        }

        public Command<ContactDetails> CreateContactCommand
        {
            get { return _CreateContactCommand ?? (_CreateContactCommand = new Command<ContactDetails>(ExecuteCreateContactCommand)); }
        }

        private async void ExecuteCreateContactCommand(ContactDetails contactDetailsNew)
        {
            // Creating needs only the folder and the new details, since no existing contact is
            // involved.
            if (!(Folder != null && contactDetailsNew != null) || IsCommandProcessing)
                return;

            try
            {
                IsCommandProcessing = true;

                CommandRequest commandRequest = AddCommandRequest("CreateContactCommand", CreateContactCommand);
                CancellationTokenSource _cancelToken = commandRequest.CancelToken;

                IContactsService contactsService = ServiceFactory.CreateContactService();
                byte[] dataPhoto = contactDetailsNew.PhotoChange;
                contactDetailsNew.PhotoChange = null;
                // ResponseData carries an ErrorMessage and the new item's ItemId; the photo upload
                // addresses the contact through that id.
                ResponseData responseData = await Task.Run(()=> 
                    contactsService.CreateContactDetails(Folder.Base64EntryId, contactDetailsNew, _cancelToken.Token));
                
                string errorMessage = "";
                if (responseData != null)
                {
                    errorMessage = responseData.ErrorMessage;
                    // With no error but an empty ItemId, the create is reported as a success and
                    // the photo is not sent.
                    if (string.IsNullOrEmpty(errorMessage) && !string.IsNullOrEmpty(responseData.ItemId))
                    {
                        if (dataPhoto != null)
                        {
                            errorMessage = await Task.Run(() => 
                                contactsService.UpdateContactPhoto(Folder.Base64EntryId, responseData.ItemId, dataPhoto, _cancelToken.Token));

                            // Assumes UpdateContactPhoto returns a non-null string; null here
                            // throws, and the catch reports the error.
                            errorMessage = errorMessage.Trim('"');
                            if (!string.IsNullOrEmpty(errorMessage))
                            {
                                // The prefix shows that the contact was created but its photo
                                // failed.
                                errorMessage = "Setting of contact photo: " + errorMessage;
                            }
                        }
                    }
                }
                else {
                    // A null result is reported as a failure with a generic message.
                    errorMessage = "Error occured during the operation!";
                }

                OnUpdateFinished(errorMessage, "create");
                RemoveCommandRequest("CreateContactCommand");
            }
            catch (Exception ex)
            {
                Log.Error(ex);
                // A failed call is reported like an error text from the server.
                OnUpdateFinished(ex.Message, "create");
                RemoveCommandRequest("CreateContactCommand");
            }
            finally
            {
                IsCommandProcessing = false;
			}
        }

        #endregion

        /// <summary>
        /// Deletion progress from the base class drives the same flag, so edit and create are
        /// refused and the indicator shows while a delete runs.
        /// </summary>
        protected override void OnContactDeleteProgressStateChanged(bool isInProgress)
		{
			IsCommandProcessing = isInProgress;
        }

    }
}

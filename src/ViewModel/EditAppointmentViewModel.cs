/*
 * Drives a screen that creates or edits an appointment. Init fetches the list values the form
 * offers. The create and edit commands normalise the appointment, convert its times to UTC and
 * send it to the appointments service for the folder given at construction, then report the
 * service's reply through AppoinmentUpdatedFinisedEvent. The list-value load is guarded by IsBusy
 * and the save commands by IsCommandProcessing, and both flags feed IsLoadingIndicator so the view
 * shows a single spinner for either. Each service call is registered with AddCommandRequest under
 * a name whose cancel token is passed along, and is removed under the same name only after the
 * call succeeds.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Appointments;
using QuabeRia.Apps.Common.Models.Data;
using QuabeRia.Apps.Common.Utils;
using Newtonsoft.Json;
using NodaTime;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.ViewModel
{
    public class EditAppointmentViewModel : BaseViewModel
    {
        /// <summary>
        /// Both save commands need folder and the edit command also needs apDetails; if either is
        /// null, those commands return without doing anything. apDetails also decides whether a
        /// missing recurrence is sent as an empty string or as null.
        /// </summary>
        public EditAppointmentViewModel(Folder folder, AppointmentExtended apDetails)
        {
            _folder = folder;
            _apDetails = apDetails;
        }


        /// <summary>
        /// Event on finished
        /// </summary>		
        public event EventHandler AppoinmentUpdatedFinisedEvent;

        #region Execute LoadAvailableListValuesCommand

        private Command _LoadAvailableListValuesCommand;

        private Folder _folder = null;

        private AppointmentExtended _apDetails = null;

        private AvailableAppointmentListValues _availableListValues = new AvailableAppointmentListValues();

        /// <summary>
        /// The command runs as async void, so Init returns before the values arrive;
        /// ExecuteLoadAvailableListValuesFinished signals when loading is done.
        /// </summary>
        public override void Init()
        {
            base.Init();

            LoadAvailableListValuesCommand.Execute(null);
        }


		private bool _isCommandProcessing = false;

		/// <summary>
		/// This property has no setter of its own; IsCommandProcessing and IsBusy raise its change
		/// notification.
		/// </summary>
		public bool IsLoadingIndicator
		{
			get
			{
				return IsLoading || IsCommandProcessing;
			}
		}

		/// <summary>
		/// Setting true dims the indicator to 0.7 opacity over a grey backdrop, and false restores
		/// full opacity and a transparent backdrop. It also blocks a second create or edit while
		/// one is pending.
		/// </summary>
		public bool IsCommandProcessing
		{
			get
			{
				return _isCommandProcessing;
			}
			set
			{
				_isCommandProcessing = value;
				OpacityIndicator = _isCommandProcessing ? 0.7 : 1;
				IndicatorBackColor = _isCommandProcessing ? Color.FromHex("#5d5d5d") : Color.Transparent;
				OnPropertyChanged("IsLoadingIndicator");
			}
		}

		/// <summary>
		/// Overridden to also notify IsLoadingIndicator whenever the busy state changes.
		/// </summary>
		public override bool IsBusy
		{
			get
			{
				return base.IsBusy;
			}
			set
			{
				base.IsBusy = value;
				OnPropertyChanged("IsLoadingIndicator");
			}
		}

		private double _opacityIndicator = 1;

		public double OpacityIndicator
		{
			get
			{
				return _opacityIndicator;
			}
			set
			{
				_opacityIndicator = value;
				OnPropertyChanged("OpacityIndicator");
			}
		}

        private Color _indicatorBackColor = Color.Transparent;

        public Color IndicatorBackColor
        {
            get
            {
                return _indicatorBackColor;
            }
            set
            {
                _indicatorBackColor = value;
                OnPropertyChanged("IndicatorBackColor");
            }
        }

        /// <summary>
        /// Event on finished
        /// </summary>		
        public event EventHandler ExecuteLoadAvailableListValuesFinished;

        /// <summary>
        /// The setter raises no property-changed notification, so bindings see replaced values only
        /// when they re-read the property, for example after
        /// ExecuteLoadAvailableListValuesFinished.
        /// </summary>
        public AvailableAppointmentListValues AvailableListValues
        {
            get
            {
                return _availableListValues;
            }

            set
            {
                _availableListValues = value;
            }

        }

        public Command LoadAvailableListValuesCommand
        {
            get
            {
                return _LoadAvailableListValuesCommand ??
                   (_LoadAvailableListValuesCommand = new Command(ExecuteLoadAvailableListValuesCommand));
            }
        }

        /// <summary>
        /// Returns at once while already busy. If the service returns null, the previous values are
        /// kept, which at first is the empty instance created with the field.
        /// </summary>
        private async void ExecuteLoadAvailableListValuesCommand()
        {
            if (IsBusy)
                return;

            try
            {
                IsBusy = true;

                var commandRequest = AddCommandRequest("LoadAvailableListValuesCommand", LoadAvailableListValuesCommand);
                var _cancelToken = commandRequest.CancelToken;

                IApptsService apptsService = ServiceFactory.CreateApptsService();

                var availableListValues = await apptsService.GetAvailableListValues(_cancelToken.Token);

                if (availableListValues != null)
                {
                    AvailableListValues = availableListValues;
                }

                // Reached only when the call succeeds; after an exception the request stays
                // registered.
                RemoveCommandRequest("LoadAvailableListValuesCommand");

            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            finally
            {
                // Runs in finally, so listeners hear about failures as well, and it fires before
                // IsBusy is reset.
                ExecuteLoadAvailableListValuesFinished?.Invoke(this, null);
                IsBusy = false;
            }
        }


        #endregion ----

        #region Execute CreateAppointmentCommand

        private Command<AppointmentExtended> _CreateAppointmentCommand;

        public Command<AppointmentExtended> CreateAppointmentCommand
        {
            get
            {
                return _CreateAppointmentCommand ?? (_CreateAppointmentCommand = new Command<AppointmentExtended>(ExecuteCreateAppointmentCommand));
            }
        }

        #endregion --------

        #region Execute EditAppointmentCommand

        private Command<AppointmentExtended> _EditAppointmentCommand;

        public Command<AppointmentExtended> EditAppointmentCommand
        {
            get
            {
                return _EditAppointmentCommand ?? (_EditAppointmentCommand = new Command<AppointmentExtended>(ExecuteEditAppointmentCommand));
            }
        }

        /// <summary>
        /// Returns without doing anything if the folder, the original details or the new details
        /// are null, or if another save is running. An exception anywhere, PrepareAppointment
        /// included, is logged and the processing flag is cleared.
        /// </summary>
        private async void ExecuteEditAppointmentCommand(AppointmentExtended apptExtendedNew)
        {
            if ((_folder == null) || (_apDetails == null) || (apptExtendedNew == null) || IsCommandProcessing)
                return;

            try
            {
                PrepareAppointment(apptExtendedNew);
                IsCommandProcessing = true;

                var commandRequest = AddCommandRequest("EditAppointmentCommand", EditAppointmentCommand);
                var _cancelToken = commandRequest.CancelToken;

                var apptsService = ServiceFactory.CreateApptsService();

                // Must follow PrepareAppointment, whose date truncation and offset shift work on
                // the values before conversion.
                ConvertToUtc(apptExtendedNew);

                var response = await Task.Run(() => apptsService.UpdateAppointment(_folder.Base64EntryId, apptExtendedNew, _cancelToken.Token));
                // Strips surrounding double quotes from the reply, so "\"abc\"" becomes abc; a
                // null reply stays null.
                response = response?.Trim('"');

                AppoinmentUpdatedFinisedEvent?.Invoke(this,
                    new DataEventArgs()
                    {
                        Response = response,
                        ActionName = "edit",
                        IsGoToCommonPage = apptExtendedNew.RecurrenceJson != null
                    });

                RemoveCommandRequest("EditAppointmentCommand");

            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            finally
            {
                IsCommandProcessing = false;
            }
        }

        /// <summary>
        /// Same flow as the edit command, but it does not need the original details and reports the
        /// action "create" with no page flag.
        /// </summary>
        private async void ExecuteCreateAppointmentCommand(AppointmentExtended apptDetailsNew)
        {
            if ((_folder == null) || (apptDetailsNew == null) || IsCommandProcessing)
                return;

            try
            {
                PrepareAppointment(apptDetailsNew);
                IsCommandProcessing = true;

                var commandRequest = AddCommandRequest("CreateAppointmentCommand", CreateAppointmentCommand);
                var _cancelToken = commandRequest.CancelToken;

                var apptsService = ServiceFactory.CreateApptsService();

                ConvertToUtc(apptDetailsNew);

                var response = await Task.Run(() => apptsService.CreateAppointment(_folder.Base64EntryId, apptDetailsNew, _cancelToken.Token));
                response = response?.Trim('"');

                AppoinmentUpdatedFinisedEvent?.Invoke(this,
                    new DataEventArgs()
                    {
                        Response = response,
                        ActionName = "create"
                    });

                RemoveCommandRequest("CreateAppointmentCommand");
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
            finally
            {
                IsCommandProcessing = false;
            }
        }


        /// <summary>
        /// Changes the appointment in place. For all-day items it truncates start and end to dates,
        /// fills in time zones and makes sure the end falls after the start. It then turns
        /// Recurrence into RecurrenceJson and clears StartTimeZone and EndTimeZone.
        /// </summary>
        private void PrepareAppointment(AppointmentExtended updatedApptDetails)
        {
            if (updatedApptDetails == null)
                return;

            if (updatedApptDetails.IsAllDay)
            {
                updatedApptDetails.Start = updatedApptDetails.Start.Date;
                updatedApptDetails.End = updatedApptDetails.End.Date;

                var timeZone = GetTimeZoneLocal();

                // When OccurrenceIndex is null, both zone values get the first IANA id of the
                // mapped local zone, falling back to the local zone's string form.
                if (updatedApptDetails.OccurrenceIndex == null)
                {
                    updatedApptDetails.StartTimeZoneValue = updatedApptDetails.EndTimeZoneValue =
                        timeZone?.MappedIanaIds?.FirstOrDefault() ?? App.CurrentApp.LocalTimeZone.ToString();
                }


                // If start and end both fall on day D, or the end comes before D, the end is first
                // set to D and then to D plus one day, so an all-day item always spans at least
                // one day.
                if (updatedApptDetails.End < updatedApptDetails.Start)
                {
                    updatedApptDetails.End = updatedApptDetails.Start;
                }


                if (updatedApptDetails.End == updatedApptDetails.Start)
                {
                    updatedApptDetails.End = updatedApptDetails.Start.AddDays(1);
                }




                // For an occurrence, shifts the end by the difference between the local UTC offset
                // and the offset of the start zone. With a local offset of +2h and a zone offset
                // of -5h, the end moves 7 hours later.
                if (updatedApptDetails.OccurrenceIndex != null)
                {
                    var timeZoneParam = App.CurrentApp.UtilsPlatformService.GetTimeZoneInfo(updatedApptDetails.StartTimeZoneValue);
                    var offSetNew = timeZoneParam.GetUtcOffset(DateTime.Now);
                    var offSetOld = TimeZoneInfo.Local.GetUtcOffset(DateTime.UtcNow);

                    updatedApptDetails.End = updatedApptDetails.End - offSetNew + offSetOld;
                }



            }

            if (updatedApptDetails.Recurrence != null)
            {
                // When this is false, RecurrenceJson is set to null. When it is true, the
                // recurrence is serialized with ApptRecurrenceConverter and the object is dropped.
                // A serialization exception is swallowed, leaving Recurrence and any earlier
                // RecurrenceJson unchanged.
                if (updatedApptDetails.NeedUpdateRecurrence)
                {
                    try
                    {
                        ApptRecurrenceConverter converter = new ApptRecurrenceConverter();
                        updatedApptDetails.RecurrenceJson = JsonConvert.SerializeObject(updatedApptDetails.Recurrence, converter);
                        updatedApptDetails.Recurrence = null;
                    }
                    catch
                    {
                    }
                }
                else
                {
                    updatedApptDetails.RecurrenceJson = null;
                }
            }
            else
            {
                // When the new details have no recurrence but the original did, an empty string is
                // sent instead of null, which also sets IsGoToCommonPage on edit.
                if (_apDetails?.Recurrence != null)
                {
                    updatedApptDetails.RecurrenceJson = "";
                }
                else
                {
                    updatedApptDetails.RecurrenceJson = null;
                }
            }

            updatedApptDetails.StartTimeZone = null;
            updatedApptDetails.EndTimeZone = null;
        }

        /// <summary>
        /// Returns the first mapping whose IANA id list contains the device's local zone id, or
        /// null when none matches; PrepareAppointment covers the null case with its fallback.
        /// </summary>
        private TzMapper GetTimeZoneLocal()
        {
            var zone = App.CurrentApp.LocalTimeZone;
            var timeZone = App.MappedTimezones.FirstOrDefault(f => f.MappedIanaIds.Contains(zone.Id));

            return timeZone;
        }

        /// <summary>
        /// Converts start and end to UTC in place, which is why both commands call it only after
        /// PrepareAppointment.
        /// </summary>
        private void ConvertToUtc(AppointmentExtended apptDetailsNew)
        {
            apptDetailsNew.Start = apptDetailsNew.Start.ToUniversalTime();

            apptDetailsNew.End = apptDetailsNew.End.ToUniversalTime();
        }
        #endregion --------	

    }
}

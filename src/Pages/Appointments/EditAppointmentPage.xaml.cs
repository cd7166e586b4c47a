/*
 * Creates or edits one calendar appointment. The constructor builds the view model and waits for
 * its list-values event, and only then does Populate build the editor views from _apDetails.
 * GetUpdatedApptDetails reads every control back into a new AppointmentExtended. BackButtonClicked
 * and SaveItemClicked compare that copy with _apDetails, and Save validates it before running the
 * create or edit command. The view model's finished event reports the result and pops pages. The
 * start and end picker handlers keep the two pickers in step, using flags and 500 ms windows to
 * drop events that would otherwise bounce between them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NodaTime;
using Telerik.XamarinForms.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Views.Contacts;
using QuabeRia.Apps.Common.ViewModel;
using QuabeRia.Apps.Common.Views;
using QuabeRia.Apps.Common.Views.Appointments;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.Models.Appointments;
using QuabeRia.Apps.Common.Models.Data;
using QuabeRia.Apps.Common.Models.Enums;
using QuabeRia.Apps.Common.Pages.Appointments.Calendar;
using QuabeRia.Apps.Common.Pages.Interfaces;

namespace QuabeRia.Apps.Common.Pages.Appointments
{
	public partial class EditAppointmentPage : EditAppointmentPageXaml, ICustomBackNavigationPage
	{
		private Folder _folder;
		private AppointmentExtended _apDetails;
		private ToolbarItem _saveItemToolbar;
		private SwitchElemView _switchElemView;
		private DateTimeZonePickerView _startDateTimeZonePickerView;
		private DateTimeZonePickerView _endDateTimeZonePickerView;
		private InviteesChooseView _inviteesChooseView;
		private RepeatChooseView _repeatChooseView;
		private AlertChooseView _alertChooseView;
		private SelectItemView _showAsView;
		private AppointmentDetailsPage _appointmentDetailsPage;
		private CalendarPage _calendarPage;
		/// <summary>
		/// Set from whether the constructor received null details; it keeps that meaning even after
		/// _apDetails is replaced with an empty object.
		/// </summary>
		private bool _isNewAppointment;

		/// <summary>
		/// Both flags stay false until the first matching picker event, which is swallowed, or
		/// until 500 ms after Populate. This lets the pickers' initial values pass without pushing
		/// changes to the other views.
		/// </summary>
		private bool _initStartDateChanged;
		private bool _initStartTimeChanged;
		private OpenType _openType;

		/// <summary>
		/// Timestamps and the last seen start date used to debounce the date handlers; a change
		/// within 500 ms of the previous handled one is ignored.
		/// </summary>
		private DateTime _startDateChangedTime = DateTime.Now;
		private DateTime _startDateLastChanged = DateTime.Now;
		private DateTime _endDateChangedTime = DateTime.Now;

		/// <summary>
		/// Forwards to the view model; reads false and ignores writes while no view model is bound.
		/// </summary>
		public bool IsCommandProcessing
		{
			set
			{
				if (ViewModel != null)
					ViewModel.IsCommandProcessing = value;
			}
			get
			{
				return ViewModel?.IsCommandProcessing ?? false;
			}
		}

		public EditAppointmentPage(Folder folder, AppointmentExtended apDetails, AppointmentDetailsPage appointmentDetailsPage, OpenType openType)
		{
			InitializeComponent();
			_apDetails = apDetails;
			_openType = openType;
			_folder = folder;
			_appointmentDetailsPage = appointmentDetailsPage;

			BindingContext = new EditAppointmentViewModel(_folder, _apDetails);

			// Populate runs only from ExecuteLoadAvailableListValuesFinished, so the controls
			// exist only after the alert list values have loaded.
			ViewModel.ExecuteLoadAvailableListValuesFinished += ViewModel_ExecuteLoadAvailableListValuesFinished;
			ViewModel.AppoinmentUpdatedFinisedEvent += ViewModel_AppoinmentUpdatedFinisedEvent;
			// Worked out before _apDetails is replaced at 79, so a null argument is what marks a
			// new appointment.
			_isNewAppointment = _apDetails == null;

			if (_isNewAppointment)
			{
				Title = "New Event";
				_apDetails = new AppointmentExtended();
			}
			else
			{
				Title = _apDetails?.Subject ?? "";
			}

			_saveItemToolbar = new ToolbarItem
			{
				Text = "Save",
				Command = new Command(SaveItemClicked)
			};

			// Deleting needs rights that allow it; for a new appointment the button is hidden
			// anyway.
			var enableDelete = _apDetails != null && _apDetails.ItemEffectiveRights != null && _apDetails.ItemEffectiveRights.CanDelete;
			deleteBtn.IsVisible = !_isNewAppointment;
			deleteBtn.SetEnabled(enableDelete);
			deleteBtn.TopBorderVisible = false;
			deleteBtn.BottomBorderVisible = false;
			deleteBtn.HorizontalTextAlignment = TextAlignment.Center;
			deleteBtn.Tapped += DeleteBtn_Tapped;
		}

		/// <summary>
		/// Chains with null details and OpenType.New, so _apDetails is already a fresh object here.
		/// It then becomes a 09:00–09:30 local slot on createdDate's day (a createdDate of 15:47
		/// still gives 09:00), marked Busy, with both zones set to the app's local zone.
		/// </summary>
		public EditAppointmentPage(Folder folder, CalendarPage calendarPage, DateTime createdDate) : this(folder, null, null, OpenType.New)
		{
			_calendarPage = calendarPage;
			if (_apDetails != null)
			{
				var start = new DateTime(createdDate.Year, createdDate.Month, createdDate.Day, 9, 0, 0, DateTimeKind.Local);
				_apDetails.Start = start;
				var end = new DateTime(createdDate.Year, createdDate.Month, createdDate.Day, 9, 30, 0, DateTimeKind.Local);
				_apDetails.End = end;
				_apDetails.BusyStatus = "Busy";
				_apDetails.ReminderMinutesBeforeStart = 0;
				var timeZone = App.CurrentApp.LocalTimeZone.Id;
				_apDetails.StartTimeZoneValue = timeZone;
				_apDetails.EndTimeZoneValue = _apDetails.StartTimeZoneValue;
			}
		}

		protected override void OnDisappearing()
		{
			base.OnDisappearing();
			// Null-conditional because these views exist only after Populate has run.
			_inviteesChooseView?.OnDisappearing();
			_alertChooseView?.OnDisappearing();
			_showAsView?.OnDisappearing();
		}

		/// <summary>
		/// A non-empty Response shows an error and leaves the page open. Otherwise, depending on
		/// the action name, the page refreshes the details page or the calendar and then pops.
		/// IsGoToCommonPage makes the first pop unanimated and adds a second pop, so the details
		/// page is left as well.
		/// </summary>
		private void ViewModel_AppoinmentUpdatedFinisedEvent(object sender, EventArgs e)
		{
			var dataEvent = e as DataEventArgs;
			var error = dataEvent?.Response;
			if (!string.IsNullOrEmpty(error))
			{
				Device.BeginInvokeOnMainThread(() =>
				{
					CurrentApp.MainPage.DisplayAlert("Error!", error, "OK");
				});
			}
			else
			{
				Device.BeginInvokeOnMainThread(async () =>
				{
					var message = "";
					var isAnimated = true;
					switch (dataEvent.ActionName)
					{
						case "edit":
							message = "Appoinment was successfully updated!";
							if (_appointmentDetailsPage != null)
							{
								// The details page is not refreshed here because it is popped by
								// the second PopAsync at 181.
								if (dataEvent.IsGoToCommonPage)
								{
									isAnimated = false;
								}
								else
								{
									_appointmentDetailsPage.RefreshData();
								}
							}

							if (_appointmentDetailsPage?.CalendarPage != null)
							{
								_appointmentDetailsPage.CalendarPage.Refresh(false);
							}

							break;
						case "create":
							message = "Appoinment was successfully created!";
							_calendarPage?.Refresh(false);

							break;
						case "delete":
							message = "Appoinment was successfully deleted!";
							isAnimated = false;
							if (_calendarPage != null)
							{
								_calendarPage.Refresh(false);
							}
							break;
					}

					await CurrentApp.PopAsync(isAnimated);
					if(dataEvent.IsGoToCommonPage) await CurrentApp.PopAsync();
				});
			}
		}

		/// <summary>
		/// Deletion is delegated to the details page; when the page was opened without one, tapping
		/// does nothing.
		/// </summary>
		private async void DeleteBtn_Tapped(object sender, EventArgs e)
		{
			if (_appointmentDetailsPage != null)
			{
				_appointmentDetailsPage.DeleteAppointmentRequest(true);
			}
		}

		public bool IsUpdateActionBar { get; set; }

		/// <summary>
		/// While a command is running the page pops at once without comparing. Otherwise a
		/// confirmation is asked for before discarding anything.
		/// </summary>
		public async void BackButtonClicked()
		{
			if (ViewModel.IsBusy || ViewModel.IsCommandProcessing)
			{
				await CurrentApp.PopAsync();
				return;
			}

			var updatedApptDetails = GetUpdatedApptDetails();

			if (_isNewAppointment)
			{
				// A null result (reading the controls failed) also counts as not empty, so the
				// user is asked before leaving.
				if (updatedApptDetails?.IsEmpty() != true)
				{
					var answer = await CurrentApp.MainPage.DisplayAlert("New Event", "Are you sure you want to cancel changes?", "Yes", "No");
					if (answer)
					{
						await CurrentApp.PopAsync(false);
					}
				}
				else
				{
					await CurrentApp.PopAsync();
				}
			}
			else
			{
				var comparer = new AppointmentExtendedEqualsComparer();
				// A null result makes isEqual false, so the cancel prompt is shown.
				var isEqual = updatedApptDetails != null && comparer.Equals(_apDetails, updatedApptDetails);
				if (!isEqual)
				{
					var answer = await CurrentApp.MainPage.DisplayAlert("Edit Event", "Are you sure you want to cancel changes?", "Yes", "No");
					if (answer)
					{
						await CurrentApp.PopAsync(false);
					}
				}
				else
				{
					await CurrentApp.PopAsync();
				}
			}
		}

		/// <summary>
		/// Заполняет таблицу данными
		/// </summary>
		private void Populate()
		{
			if (_apDetails == null)
				return;

			try
			{
				titleEntry.Text = _apDetails.Subject;
				locationEntry.Text = _apDetails.Location;
				notesEditor.Text = _apDetails.Body;
				// The notes box height depends on the body length; see DefineNotesCtrlHeight.
				notesCtnr.HeightRequest = DefineNotesCtrlHeight(_apDetails.Body);

				_switchElemView = new SwitchElemView("All day", _apDetails.IsAllDay);
				_switchElemView.Toggled += _switchElemView_Toggled;
				periodLayout.Children.Add(_switchElemView);

				var startTime = _apDetails.Start;

				_startDateTimeZonePickerView = new DateTimeZonePickerView("Starts", startTime, _apDetails.StartTimeZoneValue);
				_startDateTimeZonePickerView.IsAllDay = _apDetails.IsAllDay;
				// True only when a single occurrence of a recurring series is being edited.
				_startDateTimeZonePickerView.IsOccurrenceLimitation = _apDetails.Recurrence != null && _openType == OpenType.Occurrence;
				periodLayout.Children.Add(_startDateTimeZonePickerView);

				var endTime = _apDetails.End;

				_endDateTimeZonePickerView = new DateTimeZonePickerView("End", endTime,
					_apDetails.EndTimeZoneValue);
				_endDateTimeZonePickerView.IsAllDay = _apDetails.IsAllDay;
				_endDateTimeZonePickerView.IsOccurrenceLimitation = _apDetails.Recurrence != null && _openType == OpenType.Occurrence;
				periodLayout.Children.Add(_endDateTimeZonePickerView);

				_startDateTimeZonePickerView.TimeZoneChanged += StartTimeZoneChanged;
				_startDateTimeZonePickerView.DateChanged += StartDateChanged;
				_startDateTimeZonePickerView.TimeChanged += StartTimeChanged;
				_endDateTimeZonePickerView.DateChanged += EndDateChanged;

				// Called after both pickers exist because the toggle handler uses them; it applies
				// the initial all-day state.
				_switchElemView_Toggled(null, null);

				// The repeat view is offered for new items, whole series, and an occurrence that
				// has no recurrence. A single occurrence of a series never gets it, so
				// GetUpdatedApptDetails then keeps the series recurrence.
				if (_openType == OpenType.New || _openType == OpenType.Serie || (_openType == OpenType.Occurrence && _apDetails.Recurrence == null))
				{
					_repeatChooseView = new RepeatChooseView(_apDetails);
					_repeatChooseView.SetStartDate(_startDateTimeZonePickerView.DateTimeValue(_isNewAppointment).Date);
					periodLayout.Children.Add(_repeatChooseView);
				}

				_inviteesChooseView = new InviteesChooseView(_apDetails);
				inviteesLayout.Children.Add(_inviteesChooseView);

				_alertChooseView = new AlertChooseView(_apDetails, ViewModel.AvailableListValues.AlertValues);
				alertLayout.Children.Add(_alertChooseView);

				_showAsView = new SelectItemView("Show As", AppointmentExtended.ShowAsValues,
					AppointmentExtended.GetShowAsField(_apDetails.BusyStatus), false);
				alertLayout.Children.Add(_showAsView);

				// After 500 ms both flags are set, so the next picker change is handled even if no
				// initial event was raised.
				Device.BeginInvokeOnMainThread(async () =>
				{
					await Task.Delay(500);
					_initStartDateChanged = true;
					_initStartTimeChanged = true;
				});
			}
			catch (Exception ex)
			{
				Log.Error(ex);
			}
		}

		private void StartTimeZoneChanged(object sender, EventArgs e)
		{
			// The end zone always follows the start zone. Changing the end zone does not change
			// the start zone.
			var startTimeZone = _startDateTimeZonePickerView.TimeZoneValue;
			_endDateTimeZonePickerView.SetTimeZone(startTimeZone);
		}

		private void StartDateChanged(object sender, EventArgs e)
		{
			// Skipped before initialisation, within 500 ms of the last handled change, or when the
			// date equals the last recorded one. Each skipped event still records the current date
			// for the next comparison.
			if (!_initStartDateChanged || (DateTime.Now - _startDateChangedTime).TotalMilliseconds < 500 || _startDateLastChanged == _startDateTimeZonePickerView.DateTimeValue(_isNewAppointment).Date)
			{
				_initStartDateChanged = true;
				_startDateLastChanged = _startDateTimeZonePickerView.DateTimeValue(_isNewAppointment).Date;
				return;
			}
			else
			{
				_startDateChangedTime = DateTime.Now;
			}

			if (_repeatChooseView != null)
			{
				_repeatChooseView.SetStartDate(_startDateTimeZonePickerView.DateTimeValue(_isNewAppointment, false).Date);
			}

			// The end picker's date is set to the new start date, and the repeat view's start date
			// moves with it.
			_endDateTimeZonePickerView.SetDateValue(_startDateTimeZonePickerView.DateTimeValue(_isNewAppointment, false).Date);
		}

		private void StartTimeChanged(object sender, EventArgs e)
		{
			if (!_initStartTimeChanged)
			{
				_initStartTimeChanged = true;
				return;
			}

			var timeStart = _startDateTimeZonePickerView.DateTimeValue(_isNewAppointment, false);
			var end = _endDateTimeZonePickerView.DateTimeValue(_isNewAppointment, false);
			// Only an end earlier than the start is corrected. The end time of day becomes the
			// start time plus 30 minutes, or the same time when All day is on. For example, a
			// start of 14:00 with an end of 13:30 gives an end of 14:30.
			if (end < timeStart)
			{
				var time = _startDateTimeZonePickerView.DateTimeValue(_isNewAppointment, false);
				if(!_switchElemView.IsSwitched) time = time.AddMinutes(30);
				_endDateTimeZonePickerView.SetTimeValue(time.TimeOfDay);
			}
		}

		private void EndDateChanged(object sender, EventArgs e)
		{
			// If setting a picker's date raises its DateChanged event, this window and the one in
			// StartDateChanged stop the two handlers from re-triggering each other.
			if ((DateTime.Now - _endDateChangedTime).TotalMilliseconds < 500)
				return;
			_endDateChangedTime = DateTime.Now;

			_startDateTimeZonePickerView.SetDateValue(_endDateTimeZonePickerView.DateTimeValue(_isNewAppointment, false).Date);
		}

		/// <summary>
		/// Always builds a new object, so _apDetails stays unchanged as the baseline for
		/// comparison. Identity and meeting fields are copied from _apDetails; the rest is read
		/// from the controls.
		/// </summary>
		private AppointmentExtended GetUpdatedApptDetails()
		{
			var updatedApptDetails = new AppointmentExtended();
			try
			{
				updatedApptDetails.MeetingState = _apDetails.MeetingState;
				updatedApptDetails.IsMeeting = _apDetails.IsMeeting;
				updatedApptDetails.UniqueId = _apDetails.UniqueId;

				updatedApptDetails.Subject = titleEntry.Text;
				updatedApptDetails.Location = locationEntry.Text;
				updatedApptDetails.Body = notesEditor.Text;

				updatedApptDetails.IsAllDay = _switchElemView.IsSwitched;

				updatedApptDetails.StartTimeZoneValue = _startDateTimeZonePickerView.GetIanaTimeZone(_apDetails.StartTimeZoneValue);
				updatedApptDetails.Start = _startDateTimeZonePickerView.DateTimeValue(false, updatedApptDetails.IsAllDay);

				updatedApptDetails.EndTimeZoneValue = _endDateTimeZonePickerView.GetIanaTimeZone(_apDetails.EndTimeZoneValue);
				updatedApptDetails.End = _endDateTimeZonePickerView.DateTimeValue(false, updatedApptDetails.IsAllDay);

				var attendees = new List<Attendee>();

				// Each email becomes an SMTP mailbox attendee whose response is Unknown. A null
				// list gives an empty array, not null.
				if (_inviteesChooseView.ListRequiredEmail != null)
				{
					foreach (var email in _inviteesChooseView.ListRequiredEmail)
					{
						attendees.Add(new Attendee
						{
							Address = email,
							MailboxType = MailboxType.Mailbox,
							ResponseType = MeetingResponseType.Unknown,
							RoutingType = "SMTP",
						});
					}
				}

				updatedApptDetails.RequiredAttendees = attendees.ToArray();

				attendees = new List<Attendee>();
				if (_inviteesChooseView.ListOptionalEmail != null)
				{
					foreach (var email in _inviteesChooseView.ListOptionalEmail)
					{
						attendees.Add(new Attendee
						{
							Address = email,
							MailboxType = MailboxType.Mailbox,
							ResponseType = MeetingResponseType.Unknown,
							RoutingType = "SMTP",
						});
					}
				}

				updatedApptDetails.OptionalAttendees = attendees.ToArray();

				// An empty string is used when no Show As entry is selected.
				updatedApptDetails.BusyStatus = _showAsView.SelectedField != null ? _showAsView.SelectedField.Name : "";

				if (_repeatChooseView != null)
				{
					updatedApptDetails.Recurrence = _repeatChooseView.RecurrenceChanged;
					// When the repeat view returns the original recurrence instance, a clone is
					// used. Without it, the EndDate and NumberOfOccurrences changes below would
					// alter _apDetails.Recurrence itself and spoil later comparisons.
					if (updatedApptDetails.Recurrence == _apDetails.Recurrence && _apDetails.Recurrence != null)
						updatedApptDetails.Recurrence = _apDetails.Recurrence.Clone();

					var calcRecurrenceEndDateChanged = _repeatChooseView.RecurrenceEndDateChanged;
					if (updatedApptDetails.Recurrence != null)
					{
						// The end values come from the repeat view's end-date result when it has
						// one, otherwise from the recurrence. Both are cleared and then set again
						// from that source.
						var calcRecurrenceEndDate = calcRecurrenceEndDateChanged ?? updatedApptDetails.Recurrence;
						var endDate = calcRecurrenceEndDate.EndDate;
						var occurrences = calcRecurrenceEndDate.NumberOfOccurrences;

						updatedApptDetails.Recurrence.EndDate = null;
						updatedApptDetails.Recurrence.NumberOfOccurrences = null;

						if (endDate.HasValue)
						{
							// A recurrence end date earlier than the appointment's end is raised
							// to that end.
							if (endDate < updatedApptDetails.End)
							{
								endDate = updatedApptDetails.End;
							}
							updatedApptDetails.Recurrence.EndDate = endDate;
						}

						if (occurrences.HasValue)
							updatedApptDetails.Recurrence.NumberOfOccurrences = occurrences;

						// The recurrence start date is recomputed for new items, for an occurrence
						// that is being given its own recurrence, and for a series whose start
						// date, recurrence, start or start zone changed.
						if (_openType == OpenType.New ||
							(_openType == OpenType.Occurrence && _apDetails.Recurrence == null) ||
							(_openType == OpenType.Serie &&
							 (_apDetails.Recurrence.StartDate != updatedApptDetails.Start.Date ||
							  !_apDetails.Recurrence.IsEqual(updatedApptDetails.Recurrence) ||
							  _apDetails.Start != updatedApptDetails.Start ||
							  _apDetails.StartTimeZoneValue != updatedApptDetails.StartTimeZoneValue)))
						{
							// When a single occurrence becomes a series, the generator's first
							// instance sets the start, end and recurrence start date. If there is
							// no instance, the start converted into the start zone is used.
							if (_apDetails.Recurrence == null && _openType != OpenType.New) // responsible day for an occurrence
							{
								var generatedOccurrences = new AppointmentInstanceGenerator().BuildAppointment(updatedApptDetails);
								var apptFirstOccurrence = generatedOccurrences.FirstOrDefault();
								if (apptFirstOccurrence != null)
								{
									updatedApptDetails.Recurrence.StartDate = apptFirstOccurrence.Start.Date;
									updatedApptDetails.Start = apptFirstOccurrence.Start;
									updatedApptDetails.End = apptFirstOccurrence.End;
								}
								else
								{
									updatedApptDetails.Recurrence.StartDate = ConvertLocalToTimeZone(updatedApptDetails.Start, updatedApptDetails.StartTimeZoneValue).Date;
								}
							}
							else if(_openType != OpenType.New && _apDetails.Start != updatedApptDetails.Start)
							{
								// For an existing series whose start moved, the recurrence start
								// date is the new start's date in the start zone.
								updatedApptDetails.Recurrence.StartDate = ConvertLocalToTimeZone(updatedApptDetails.Start, updatedApptDetails.StartTimeZoneValue).Date;
							}
						}

						// For a series, or for an occurrence that had no recurrence, the first
						// term makes this true. For other open types it is true whenever the
						// recurrence end source differs from the original recurrence.
						updatedApptDetails.NeedUpdateRecurrence =
							!((_openType != OpenType.Serie &&
							 (_openType != OpenType.Occurrence || _apDetails.Recurrence != null)) &&
							calcRecurrenceEndDate.Equals(_apDetails.Recurrence)) ||
							updatedApptDetails.Equals(_apDetails.Recurrence);
					}
					else
					{
						// With no recurrence chosen, an update is needed only when the original
						// had one, meaning the repeat was removed.
						updatedApptDetails.NeedUpdateRecurrence = _apDetails.Recurrence != null && updatedApptDetails.Recurrence == null;
					}
				}
				else if (_apDetails.Recurrence != null && _openType == OpenType.Occurrence)
				{
					// An occurrence of a series without a repeat view keeps the series recurrence
					// object.
					updatedApptDetails.Recurrence = _apDetails.Recurrence;
				}

				if (_openType == OpenType.Occurrence)
					updatedApptDetails.OccurrenceIndex = _apDetails.OccurrenceIndex;


				var selectedAlertField = _alertChooseView.SelectedAlertField;
				var isParsed = false;
				if (selectedAlertField != null)
				{
					var result = 0;
					// A numeric alert value turns the reminder on with that many minutes. No
					// selection or a non-numeric value turns it off and keeps the original
					// minutes.
					isParsed = int.TryParse(selectedAlertField.Value, out result);
					if (isParsed)
					{
						updatedApptDetails.IsReminderSet = true;
						updatedApptDetails.ReminderMinutesBeforeStart = result;
					}
				}

				if (!isParsed)
				{
					updatedApptDetails.IsReminderSet = false;
					updatedApptDetails.ReminderMinutesBeforeStart = _apDetails.ReminderMinutesBeforeStart;
				}
			}
			catch (Exception ex)
			{
				Log.Error(ex);
				// Any exception is logged and null is returned, so callers must handle null.
				updatedApptDetails = null;
			}

			// Any exception is logged and null is returned, so no partly filled object is
			// validated or sent.
			return updatedApptDetails;
		}

		private bool ValidateApptDetails(AppointmentExtended apptExtended, out string error, out VisualElement validateControl)
		{
			error = "";
			validateControl = null;

			// A null input fails with an empty error, and SaveItemClicked then shows "Validation
			// error!".
			if (apptExtended == null)
				return false;

			var res = true;

			// The only rule checked is that the start is not after the end. validateControl is
			// always left null.
			if (apptExtended.Start > apptExtended.End)
			{
				error = "End date is earlier than Start date";
			}

			if (!string.IsNullOrEmpty(error))
				res = false;

			return res;
		}

		private void _switchElemView_Toggled(object sender, ToggledEventArgs e)
		{
			if (_switchElemView.IsSwitched)
			{
				// Only new appointments have both zones forced to the local zone when All day is
				// switched on. Both pickers then switch all-day mode together.
				var timeZone = App.CurrentApp.LocalTimeZone;
				if (timeZone != null && _isNewAppointment)
				{
					_startDateTimeZonePickerView.SetTimeZone(timeZone.Id);
					_endDateTimeZonePickerView.SetTimeZone(timeZone.Id);
				}

				_endDateTimeZonePickerView.SetAllDayMeeting(true);
				_startDateTimeZonePickerView.SetAllDayMeeting(true);
			}
			else
			{
				_endDateTimeZonePickerView.SetAllDayMeeting(false);
				_startDateTimeZonePickerView.SetAllDayMeeting(false);
			}
		}

		private void ViewModel_ExecuteLoadAvailableListValuesFinished(object sender, EventArgs e)
		{
			if (ViewModel == null)
				return;

			if (_saveItemToolbar != null)
			{
				// The Save item is added on the main thread, so saving only becomes possible after
				// the list values have loaded.
				Device.BeginInvokeOnMainThread(() => ToolbarItems.Add(_saveItemToolbar));
			}

			Populate();
		}

		/// <summary>
		/// The order is: read the controls, validate, for edits stop when nothing changed, then
		/// create or shift-and-edit.
		/// </summary>
		private async void SaveItemClicked()
		{
			if (_apDetails == null || ViewModel == null)
				return;

			var updatedApptDetails = GetUpdatedApptDetails();

			// valitade data
			var errorValidation = "";
			VisualElement validateControl = null;

			var isValidated = ValidateApptDetails(updatedApptDetails, out errorValidation, out validateControl);
			if (!isValidated)
			{
				if (string.IsNullOrEmpty(errorValidation))
					errorValidation = "Validation error!";

				await CurrentApp.MainPage.DisplayAlert("Error!", errorValidation, "OK");
				if (validateControl != null)
				{
					validateControl.Focus();
				}
				return;
			}

			var isEqualRecurrence = false;
			if (!_isNewAppointment)
			{
				var comparer = new AppointmentExtendedEqualsComparer();
				var isEqual = comparer.Equals(_apDetails, updatedApptDetails);
				if (isEqual)
				{
					await CurrentApp.MainPage.DisplayAlert("Information!", "There is no changes", "OK");
					return;
				}
			}


			if (_isNewAppointment)
			{
				ViewModel.CreateAppointmentCommand.Execute(updatedApptDetails);
			}
			else
			{
				// The shift is applied to the new copy only, just before the edit command runs.
				ShiftUpdateAppt(updatedApptDetails);
				ViewModel.EditAppointmentCommand.Execute(updatedApptDetails);
			}
		}
		
		private void ShiftUpdateAppt(AppointmentExtended updatedApptDetail)
		{
			// If the start or end moved by exactly the base UTC offset of the original start zone,
			// both are pushed one second later. With a +02:00 offset, a start moved from 10:00 to
			// 12:00 becomes 12:00:01.
			if (updatedApptDetail.Start - _apDetails.Start == _apDetails.StartTimeZone.BaseUtcOffset || updatedApptDetail.End - _apDetails.End == _apDetails.StartTimeZone.BaseUtcOffset)
			{
				updatedApptDetail.Start = updatedApptDetail.Start.AddSeconds(1);
				updatedApptDetail.End = updatedApptDetail.End.AddSeconds(1);
			}
		}
		
		private double DefineNotesCtrlHeight(string body)
		{
			// Null or empty bodies and bodies of 500 characters or fewer get 200. For example, a
			// 750-character body gets 400 and a 2500-character body gets 900.
			if (!string.IsNullOrEmpty(body))
			{
				if(body.Length > 2000) 
					return 900;
				if(body.Length > 1000) 
					return 600;
				if(body.Length > 500) 
					return 400;
			}

			return 200;
		}

		private DateTime ConvertLocalToTimeZone(DateTime date, string timeZone)
		{
			var resultDate = date;
			// The date is returned unchanged when the target is the local zone id. Otherwise
			// TimeZoneInfo.ConvertTime treats a Local or Unspecified date as local time and a Utc
			// date as UTC, and converts it into the target zone.
			if (timeZone != App.CurrentApp.LocalTimeZone.Id)
			{
				var timeZoneInfo = App.CurrentApp.UtilsPlatformService.GetTimeZoneInfo(timeZone);
				resultDate = TimeZoneInfo.ConvertTime(date, timeZoneInfo);
			}

			return resultDate;
		}
	}
}

/*
 * Backs the details page for a single appointment within a folder. The constructor wraps the given
 * appointment in a one-item DetailsList whose item points back to this view model.
 * LoadAppointmentDetailsCommand refetches the appointment with the system time zone, expands it
 * into instances and keeps the occurrence that still matches the one shown, raising started and
 * finished events around the work. DeleteAppointmentCommand deletes through AppointmentRepo and
 * always reports the outcome, with any error message, through AppoinmentUpdatedFinisedEvent.
 * IsBusy keeps each command from starting while either is running, and it drives OpacityContent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuabeRia.Apps.Common.Cache;
using static QuabeRia.Apps.Common.Const;
using QuabeRia.Apps.Common.DI;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Cache;
using QuabeRia.Apps.Common.Models.Data;
using QuabeRia.Apps.Common.Services;
using QuabeRia.Apps.Common.Services.Appointments;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.Views;
using Humanizer;
using NodaTime;
using Xamarin.Forms;
using Application = Xamarin.Forms.Application;

namespace QuabeRia.Apps.Common.ViewModel
{
    public class AppointmetnDetailsViewModel : BaseViewModel
	{
        public event EventHandler ExecuteLoadDetailsStartedEvent;
        public event EventHandler ExecuteLoadDetailsFinishedEvent;

        private Folder _folder = null;
        AppointmentExtended _details;
        List<AppointmentDetailsItem> _detailsList = new List<AppointmentDetailsItem>();

        public AppointmetnDetailsViewModel(Folder folder, AppointmentExtended apptDetails)
        {
            _folder = folder;
            // Details is set first so the list item built next references the given appointment.
            Details = apptDetails;
       
            DetailsList = new List<AppointmentDetailsItem>() { new AppointmentDetailsItem() { Details = Details, ViewModel = this } };
        }

        public AppointmentExtended Details { get => _details;
            set {
                _details = value;
                OnPropertyChanged("Details");
            }
        }

        public List<AppointmentDetailsItem> DetailsList { get => _detailsList; 
            set {
                _detailsList = value;
                OnPropertyChanged("DetailsList");
            } 
        }

      
        #region life cycle

        public override void Init()
        {
            base.Init();
        }
        #endregion



        public ContentView AcceptedContentView { get; set; }

        public event EventHandler AppoinmentUpdatedFinisedEvent = null;
        public event EventHandler AppoinmentDeleteEvent = null;

        /// <summary>
        /// 0.7 while busy, 1.0 otherwise; the IsBusy override raises the change so bindings re-read
        /// it.
        /// </summary>
        public double OpacityContent { get { return IsBusy ? 0.7 : 1.0; } }

        public override bool IsBusy
        {
            get { return base.IsBusy; }
            set
            {
                base.IsBusy = value;
                OnPropertyChanged("OpacityContent");
            }
        }

        Command<bool> _LoadAppointmentDetailsCommand;
        public Command<bool> LoadAppointmentDetailsCommand => _LoadAppointmentDetailsCommand ?? (_LoadAppointmentDetailsCommand = new Command<bool>(ExecuteLoadAppointmentDetails));

        /// <summary>
        /// async void command handler; a pull-to-refresh sets IsPullToRefresh instead of IsBusy, so
        /// OpacityContent stays at 1.0 during a pull.
        /// </summary>
        private async void ExecuteLoadAppointmentDetails(bool _isPullToRefresh = false)
        {
           
            if (IsBusy) return;

            try
            {
                if (_isPullToRefresh)
                {
                    IsPullToRefresh = _isPullToRefresh;
                }
                else
                {
                    IsBusy = true;
                }

                this.ExecuteLoadDetailsStartedEvent?.Invoke(this, null);
                string LoadAppointmentDetailsCommandKey = "LoadAppointmentDetailsCommand";
                // Registers the request under a fixed key and provides the cancellation source
                // whose token is passed to the service call.
                var commandRequest = AddCommandRequest(LoadAppointmentDetailsCommandKey, LoadAppointmentDetailsCommand, false);
                var _cancelToken = commandRequest.CancelToken;
                // The system default time zone id is sent with the request.
                DateTimeZone tz = DateTimeZoneProviders.Tzdb.GetSystemDefault();
                IApptsService apptsService = ServiceFactory.CreateApptsService();
                AppointmentCacheItem updatedAppt = await apptsService.Details(_details.UniqueId, tz.Id, _cancelToken.Token);
                if (updatedAppt != null)
                {
                    // OccurrenceIndex identifies which instance was being shown; when it is null,
                    // the first generated instance is used.
                    var index = _details.OccurrenceIndex;
                    var generatedAppts = new AppointmentInstanceGenerator().BuildAppointment(updatedAppt);
                    var extended = generatedAppts.FirstOrDefault();
                    if (index != null)
                    {
                        var extendedByIndex = generatedAppts.FirstOrDefault(f => f.OccurrenceIndex == index);
                        // The instance at the same index is kept if it is one of the first
                        // instance's modified occurrences, or if its recurrence, recurrence start,
                        // start, end and both time zones equal the current Details; otherwise the
                        // view falls back to the first instance, for example when the series'
                        // start time was edited.
                        if ((extendedByIndex != null && extended.ExtendedModifiedOcurrences != null && extended.ExtendedModifiedOcurrences.Contains(extendedByIndex)) || (extendedByIndex != null && extendedByIndex.Recurrence.IsEqual(Details.Recurrence) &&
                                          extendedByIndex.Recurrence.StartDate == Details.Recurrence.StartDate &&
                                          extendedByIndex.Start == Details.Start && extendedByIndex.End == Details.End &&
                                          extendedByIndex.StartTimeZoneValue == Details.StartTimeZoneValue && extendedByIndex.EndTimeZoneValue == Details.EndTimeZoneValue))
                        {
                            extended = extendedByIndex;
                        }
                    }
                    Details = extended;
                    // A new list instance is assigned so bindings observe a changed reference.
                    DetailsList = new List<AppointmentDetailsItem>() { new AppointmentDetailsItem() { Details = Details, ViewModel = this } };
                }

                RemoveCommandRequest(LoadAppointmentDetailsCommandKey);

            }
            catch (Exception ex)
            {
                Log.Error(ex, false);
            }
            finally
            {
                // Runs on success, on a null result and on failure, so the flags reset and
                // listeners always receive the finished event.
                IsBusy = false;
                IsPullToRefresh = false;
                this.ExecuteLoadDetailsFinishedEvent?.Invoke(this, null);
            }
        }



        bool _isDeleteProcessing = false;
        public bool IsDeleteProcessing
        {
            get
            {
                return _isDeleteProcessing;
            }
            set
            {
                _isDeleteProcessing = value;
                OnPropertyChanged("IsDeleteProcessing");
            }
        }
        /// <summary>
        /// Lets page code raise AppoinmentDeleteEvent through the view model.
        /// </summary>
        public void OnAppoinmentDeleteEvent()
        {
            AppoinmentDeleteEvent?.Invoke(this, null);
        }

        Command<DeleteData> _DeleteAppointmentCommand;
        public Command<DeleteData> DeleteAppointmentCommand => _DeleteAppointmentCommand ?? (_DeleteAppointmentCommand = new Command<DeleteData>(ExecuteDeleteAppointmentCommand));


        private AppointmentRepo AppointmentRepository { get => AppointmentRepositoryHolder.Value; }
        private Lazy<AppointmentRepo> AppointmentRepositoryHolder = DIContainer.Shared.LazyResolve<AppointmentRepo>();

        /// <summary>
        /// For a recurring appointment with OccurrenceIndex above 1, this rebuilds the series from
        /// the folder cache by UniqueId and returns its first instance. An index of 3 yields the
        /// first instance, while an index of 1, a null index or no cache match yields Details.
        /// </summary>
        public AppointmentExtended GetFirstOccurenceAppointment()
        {
            if (this.Details.Recurrence != null && this.Details.OccurrenceIndex > 1)
            {
                // OccurrenceIndex > 1 is false when the index is null, so non-indexed appointments
                // never reach this lookup.
                var folderCache = CacheApp.Cache.GetFolderCache(_folder);
                var appts = folderCache.GetAppts();
                var appt = appts.FirstOrDefault(f => f.UniqueId == this.Details.UniqueId);
                if (appt != null)
                {
                    var extendArray = new AppointmentInstanceGenerator().BuildAppointment(appt);
                    var first = extendArray.FirstOrDefault();
                    if (first != null)
                    {
                        return first;
                    }
                }
            }
            return this.Details;
        }

        async void ExecuteDeleteAppointmentCommand(DeleteData deleteData)
        {
            // Ignores the command with no appointment loaded or while another command holds
            // IsBusy.
            if (!(_details != null && !IsBusy)) return;
            if(deleteData == null) return;

            // An empty errorMessage tells listeners the delete succeeded.
            string errorMessage = "";
            var commandRequest = AddCommandRequest("DeleteAppointmentCommand", DeleteAppointmentCommand, null);
            var _cancelToken = commandRequest.CancelToken;

            // IsBusy blocks a reload or a second delete until this one finishes.
            IsBusy = true; // no chance to modify or 2nd delete;
            IsDeleteProcessing = true;

            try {
                await AppointmentRepository.Delete(_folder, _details, deleteData.DeleteType, _cancelToken.Token);
            }
            catch (DeleteAppointmentException ex)
            {
                // The delete exception's message is passed to listeners; other errors are
                // logged and report their own message, so a failure never looks like success.
                errorMessage = ex.Message;
            }
            catch (Exception ex)
            {
                Log.Error(ex, false);
                errorMessage = ex.Message;
            }
            finally
            {
                RemoveCommandRequest("DeleteAppointmentCommand");
                // Raised from finally, so listeners hear about every attempt; ActionName "delete"
                // and IsEditPage let them tell which page initiated it.
                AppoinmentUpdatedFinisedEvent?.Invoke (this, new Models.Data.DataEventArgs () { Response = errorMessage, ActionName = "delete", IsEditPage = deleteData.IsEditPage });
                IsBusy = false;
                IsDeleteProcessing = false;
            }          
        }
	}
}

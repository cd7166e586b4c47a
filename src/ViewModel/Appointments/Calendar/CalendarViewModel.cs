/*
 * Backs the calendar screen: it holds the appointment lists for the month and for the selected
 * day, the current view mode, the clock format and the menu offered to the page. The sync commands
 * call the sync use case, whose started, page and finished events all feed BindFolderData. That
 * method throttles rebuilds and publishes fresh lists on the main thread. The view mode is fetched
 * once at construction and later changed through menu selections that also save it.
 * SubscribeEvents and UnSubscribeEvents go in pairs around the page being shown, since the latter
 * cancels the folder sync token and the former replaces it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using QuabeRia.Apps.Common.Cache;
using QuabeRia.Apps.Common.DI;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Appointments;
using QuabeRia.Apps.Common.Models.Enums;
using QuabeRia.Apps.Common.Pages.Interfaces;
using QuabeRia.Apps.Common.Services.Appointments;
using QuabeRia.Apps.Common.UseCases;
using QuabeRia.Apps.Common.UseCases.Calendar;
using QuabeRia.Apps.Common.Utils;
using ListDiff;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.ViewModel.Appointments.Calendar {
    public class CalendarViewModel : BaseViewModel {

        public const string PropertyNameSelectedDateTime = "SelectedDateTime";
        public const string PropertyNameIsSubFolderView = "IsFoldersView";
        public const string PropertyNameStatusMessage = "StatusMessage";
        public const string PropertyNameCalendarViewMode = "CalendarViewMode";

        public const string PropertyNameCalendarAppointmentsDataSource =
            "CalendarAppointmentsDataSource";

        public const string PropertyNameIsCurrentTimeIndicatorVisible =
            "IsCurrentTimeIndicatorVisible";

        public const string PropertyNameTimeFormat = "TimeFormat";
        public const string PropertyNameUse24HourClock = "Use24HourClock";

        /// <summary>
        /// These names are the keys that HandleMenuActionClick and HandleCalendarModeSelection
        /// switch on; the sync source and settings names fall through to the caller.
        /// </summary>
        public const string MenuItemViewSubfolders = "viewSubfolders";
        public const string MenuItemViewCalendar = "viewCalendar";
        public const string MenuItemSyncSource = "makeSyncSource";
        public const string MenuItemViewSettings = "viewSettings";

        /// <summary>
        /// The agenda name is accepted but leads to month view.
        /// </summary>
        public const string MenuItemCalendarAgenda = "AgendaView";
        public const string MenuItemCalendarDay = "DayView";
        public const string MenuItemCalendarWeek = "WeekView";
        public const string MenuItemCalendarMonth = "MonthView";

        public const string IsFirstEventLoadedKey = "IsFirstEventLoaded";

        /// <summary>
        /// Starts in 24-hour mode with a matching format; the settings handler changes both
        /// together and skips values equal to the current flag.
        /// </summary>
        private bool _use24HourClock = true;
        private string _timeFormat = "HH:mm";

        private readonly AppointmentInstanceGenerator AppointmentInstanceGenerator = new AppointmentInstanceGenerator();

        private readonly SyncAppointmenrFolderUseCase SyncAppointmenrFolderUseCase;
        private readonly UpdateCalendarViewModeUseCase UpdateCalendarViewModeUseCase;
        private readonly FetchCalendarViewModeUseCase FetchCalendarViewModeUseCase;

        /// <summary>
        /// The month token source is cancelled and replaced on every month request; the sync token
        /// source is cancelled by UnSubscribeEvents and recreated by SubscribeEvents.
        /// </summary>
        private CancellationTokenSource _syncByYearAndMonthCancellationTokenSource;
        private CancellationTokenSource SyncCancellationTokenSource;

        /// <summary>
        /// Raised on the main thread after each bind, carrying the freshly built month list.
        /// </summary>
        public event Action<IEnumerable<Appointment>> NewAppointmentsList;

        /// <summary>
        /// Drives CanExecute of SyncFolderAppointmentsCommand, so a second folder sync is refused
        /// while one runs.
        /// </summary>
        private bool IsSyncInProgress = false;
        /// <summary>
        /// Latest cache delivered by any sync event; selecting a date or changing the clock format
        /// rebuilds nothing while it is null.
        /// </summary>
        private FolderCache FolderCache;

        /// <summary>
        /// Both sync flag setters raise a change for this property, so it follows either sync
        /// running.
        /// </summary>
        public bool IsAppointmentsLoading => _isSyncByYearAndMonth || _isSyncByWatermark;

        private bool _isSyncByYearAndMonth = false;
        public bool IsSyncByYearAndMonth {
            get => _isSyncByYearAndMonth;
            set {
                _isSyncByYearAndMonth = value;
                OnPropertyChanged(nameof(IsSyncByYearAndMonth));
                OnPropertyChanged(nameof(IsAppointmentsLoading));
            }
        }

        private bool _isSyncByWatermark = false;
        public bool IsSyncByWatermark {
            get {
                return _isSyncByWatermark;
            }
            set {
                _isSyncByWatermark = value;
                OnPropertyChanged(nameof(IsSyncByWatermark));
                OnPropertyChanged(nameof(IsAppointmentsLoading));
            }
        }

        private string _StatusMessage;
        public string StatusMessage {
            get => _StatusMessage;
            set {
                _StatusMessage = value;
                OnPropertyChanged(PropertyNameStatusMessage);
            }
        }

        /// <summary>
        /// Written only by SyncByYearAndMonth through the field, so no change notification is
        /// raised for it.
        /// </summary>
        private DateTime _selectedMonth = DateTime.UtcNow;
        public DateTime SelectedMonth {
            get {
                return _selectedMonth;
            }
        }

        private bool _isFirstEventLoaded = false;
        public bool IsFirstEventLoaded {
            get {
                return _isFirstEventLoaded;
            }
            set {
                _isFirstEventLoaded = value;
                OnPropertyChanged(IsFirstEventLoadedKey);
            }
        }

        /// <summary>
        /// The month list is replaced by a new instance on each bind and announced through a
        /// property change, while the selected-day list keeps its instance and is merged in place.
        /// </summary>
        private ObservableCollection<Appointment> _calendarAppointmentsDataSource = new ObservableCollection<Appointment>();

        private ObservableCollection<Appointment> _selectedDateAppointmentsDataSource = new ObservableCollection<Appointment>();
        private bool _isDayAppointmentLoading = false;

        public bool IsDayAppointmentLoading {
            get {
                return _isDayAppointmentLoading;
            }
            set {
                _isDayAppointmentLoading = value;
                OnPropertyChanged("IsDayAppointmentLoading");
            }
        }

        /// <summary>
        /// Runs on the thread pool and does nothing until a cache has arrived. The binding task is
        /// not awaited, so the returned task can finish before the day list is updated.
        /// </summary>
        private Task OnSelectedDateChanged(DateTime selectedDateTime) => Task.Run(() => {
            if (FolderCache != null) {
                var appointments = AppointmentInstanceGenerator.BuildApptsForDayView(FolderCache, selectedDateTime).ToList();
                BindSelectedDayAppointmentsAsync(appointments);
            }
        });

        /// <summary>
        /// Sorting happens on the calling thread; only the merge into the bound collection is
        /// posted to the main thread.
        /// </summary>
        private Task BindSelectedDayAppointmentsAsync(List<Appointment> appointments) {
            appointments.Sort((Appointment x, Appointment y) => x.StartDate.CompareTo(y.StartDate));
            return Device.InvokeOnMainThreadAsync(() => {
                BindSortedSelectedDayAppointments(appointments);
            });
        }

        /// <summary>
        /// MergeInto updates the existing collection, matching items with Equals, instead of
        /// replacing it. The sorted sequence is enumerated again for the empty check, so callers
        /// pass a list.
        /// </summary>
        private void BindSortedSelectedDayAppointments(IEnumerable<Appointment> sortedAppointments) {
            SelectedDateAppointmentsDataSource
                .MergeInto(sortedAppointments, (Appointment x, Appointment y) => x.Equals(y));
            HasAppointmentsForSelectedDate = sortedAppointments.Any();
        }

        private bool _hasAppointmentsForSelectedDate;
        public bool HasAppointmentsForSelectedDate {
            get => _hasAppointmentsForSelectedDate;
            private set {
                _hasAppointmentsForSelectedDate = value;
                OnPropertyChanged(nameof(HasAppointmentsForSelectedDate));
            }
        }

        private bool _isCurrentTimeIndicatorVisible;

        public bool IsCurrentTimeIndicatorVisible {
            get => _isCurrentTimeIndicatorVisible;
            set {
                _isCurrentTimeIndicatorVisible = value;
                OnPropertyChanged(PropertyNameIsCurrentTimeIndicatorVisible);
            }
        }

        private DateTime _selectedDateTime;
        /// <summary>
        /// The day list rebuild is fired without waiting before the change is announced, so the
        /// list may update after listeners see the new date. During construction no cache exists
        /// yet, so only the field changes.
        /// </summary>
        public DateTime SelectedDateTime {
            get => _selectedDateTime;
            set {
                _selectedDateTime = value;
                OnSelectedDateChanged(value);
                OnPropertyChanged(PropertyNameSelectedDateTime);
            }
        }

        /// <summary>
        /// Fields and the initial date are set before the use cases are resolved. The date setter's
        /// rebuild does nothing here because no cache is stored. The view mode argument is shown
        /// until the fetched mode arrives and replaces it.
        /// </summary>
        public CalendarViewModel(
            Folder folder,
            bool isSubfolderView,
            CalendarViewMode calendarViewMode = CalendarViewMode.MonthView
            ) {
            _folder = folder;
            _calendarViewMode = calendarViewMode;
            SelectedDateTime = DateTime.Now;
            IsFoldersView = isSubfolderView;

            SyncAppointmenrFolderUseCase = DIContainer.Shared.Resolve<SyncAppointmenrFolderUseCase>();
            UpdateCalendarViewModeUseCase = DIContainer.Shared.Resolve<UpdateCalendarViewModeUseCase>();
            FetchCalendarViewModeUseCase = DIContainer.Shared.Resolve<FetchCalendarViewModeUseCase>();
            // The month-sync command is disabled while a watermark sync runs, and the folder-sync
            // command while a folder sync is in progress.
            SyncFolderAppointmentsCommand = new AsyncCommand(SyncFolder, (_) => !IsSyncInProgress);
            SyncFolderByMonthAndYearAppointmentsCommand = new AsyncCommand<DateTime>(SyncByYearAndMonth, (_) => !IsSyncByWatermark);
            SyncCancellationTokenSource = new CancellationTokenSource();
            _syncByYearAndMonthCancellationTokenSource = new CancellationTokenSource();
            // Not awaited; the fetched mode comes back through the callback, which posts it to the
            // main thread.
            FetchCalendarViewModeUseCase.FetchCalendarViewMode(folder, calendarViewMode, FetchCalendarViewModeUseCase_ViewModeFetchedEvent);
        }

        public new string Title {
            get {
                return base.Title ?? "Calendar";
            }
            set {
                base.Title = value;
            }
        }

        public bool Use24HourClock {
            get => _use24HourClock;
            set {
                _use24HourClock = value;
                OnPropertyChanged(PropertyNameUse24HourClock);
            }
        }

        public string TimeFormat {
            get {
                return _timeFormat;
            }
            private set {
                _timeFormat = value;
                OnPropertyChanged(PropertyNameTimeFormat);
            }
        }

        /// <summary>
        /// Built anew on each read, so the menu reflects the current view mode, folder view and
        /// user state.
        /// </summary>
        public IEnumerable<DisplayAction> MenuActionItems {
            get => CreateDisplayActionsList();
        }

        private CalendarViewMode _calendarViewMode;
        public CalendarViewMode CalendarViewMode {
            get => _calendarViewMode;
            private set {
                _calendarViewMode = value;
                OnPropertyChanged(PropertyNameCalendarViewMode);
            }
        }

        private readonly Folder _folder;
        public Folder Folder {
            get => _folder;
        }

        public ObservableCollection<Appointment> CalendarAppointmentsDataSource {
            get => _calendarAppointmentsDataSource;
        }

        public ObservableCollection<Appointment> SelectedDateAppointmentsDataSource {
            get => _selectedDateAppointmentsDataSource;
        }

        private bool _isFolderView;
        public bool IsFoldersView {
            get => _isFolderView;
            private set {
                _isFolderView = value;
                OnPropertyChanged(PropertyNameIsSubFolderView);
            }
        }

        public IAsyncCommand SyncFolderAppointmentsCommand { get; private set; }
        public IAsyncCommand<DateTime> SyncFolderByMonthAndYearAppointmentsCommand { get; private set; }

        /// <summary>
        /// True while a bind is scheduled; calls arriving meanwhile only replace FolderCache.
        /// </summary>
        private bool BindDataThrottlingFlag = false;
        private readonly TimeSpan ThrottlingInterval = TimeSpan.FromMilliseconds(250);

        /// <summary>
        /// The current clock setting is applied at once; since the handler ignores values equal to
        /// the current flag, this changes something only when the setting differs. A token source
        /// cancelled by an earlier UnSubscribeEvents is replaced, so the next folder sync does not
        /// start already cancelled.
        /// </summary>
        public override void SubscribeEvents() {
            base.SubscribeEvents();
            AppSettings_IsUse24HourClockChangedEvent(this, SettingsApp.Settings.IsUse24HourClock);

            if (SyncCancellationTokenSource.IsCancellationRequested) {
                SyncCancellationTokenSource = new CancellationTokenSource();
            }

            SyncAppointmenrFolderUseCase.SyncFolderFinished += SyncAppointmenrFolderUseCase_SyncFolderFinished;
            SyncAppointmenrFolderUseCase.SyncFolderStarted += SyncAppointmenrFolderUseCase_SyncFolderStarted;
            SyncAppointmenrFolderUseCase.SyncFolderPageProcessed += SyncAppointmenrFolderUseCase_SyncFolderPageProcessed;
            SyncAppointmenrFolderUseCase.SyncFolderError += SyncAppointmenrFolderUseCase_SyncFolderError;
            SettingsApp.Settings.IsUse24HourClockChangedEvent += AppSettings_IsUse24HourClockChangedEvent;
        }

        /// <summary>
        /// Cancelling the folder sync token ends a running Sync; a month request keeps its own
        /// token.
        /// </summary>
        public override void UnSubscribeEvents() {
            SyncAppointmenrFolderUseCase.SyncFolderFinished -= SyncAppointmenrFolderUseCase_SyncFolderFinished;
            SyncAppointmenrFolderUseCase.SyncFolderStarted -= SyncAppointmenrFolderUseCase_SyncFolderStarted;
            SyncAppointmenrFolderUseCase.SyncFolderPageProcessed -= SyncAppointmenrFolderUseCase_SyncFolderPageProcessed;
            SyncAppointmenrFolderUseCase.SyncFolderError -= SyncAppointmenrFolderUseCase_SyncFolderError;
            SettingsApp.Settings.IsUse24HourClockChangedEvent -= AppSettings_IsUse24HourClockChangedEvent;
            SyncCancellationTokenSource.Cancel();
            base.UnSubscribeEvents();
        }

        /// <summary>
        /// Cancelling the previous token first lets only the newest month request finish. Example:
        /// March is requested, then April; March's token is cancelled and its await throws
        /// OperationCanceledException. The empty catch leaves the flag as April set it, and April
        /// clears it when done. The use case turns other failures into SyncFolderError, so the
        /// general catch covers only what escapes it.
        /// </summary>
        private async Task SyncByYearAndMonth(DateTime dateTime) {
            _selectedMonth = dateTime;
            _syncByYearAndMonthCancellationTokenSource.Cancel();
            _syncByYearAndMonthCancellationTokenSource = new CancellationTokenSource();

            try {
                IsSyncByYearAndMonth = true;
                await SyncAppointmenrFolderUseCase.SyncByYearAndMonth(_selectedMonth, Folder,_syncByYearAndMonthCancellationTokenSource.Token);
                IsSyncByYearAndMonth = false;
            } catch (OperationCanceledException) {
            } catch (Exception) {
                IsSyncByYearAndMonth = false;
            }
        }

        /// <summary>
        /// The use case swallows cancellation and reports errors by event, so the await completes
        /// and both flags are reset in each case it handles.
        /// </summary>
        private async Task SyncFolder() {
            IsSyncInProgress = true;
            IsSyncByWatermark = true;
            await SyncAppointmenrFolderUseCase.Sync(Folder, SyncCancellationTokenSource.Token);
            IsSyncInProgress = false;
            IsSyncByWatermark = false;
        }

        /// <summary>
        /// Started, page and finished events all rebind; they arrive on a background thread, and
        /// BindFolderData posts the UI work to the main thread.
        /// </summary>
        private void SyncAppointmenrFolderUseCase_SyncFolderFinished(FolderCache folderCache) {
            BindFolderData(folderCache);
        }

        private void SyncAppointmenrFolderUseCase_SyncFolderStarted(FolderCache folderCache) {
            BindFolderData(folderCache);
        }

        private void SyncAppointmenrFolderUseCase_SyncFolderPageProcessed(FolderCache folderCache) {
            BindFolderData(folderCache);
        }

        private void SyncAppointmenrFolderUseCase_SyncFolderError(Exception exception) {
            Log.Error(exception, false);
        }

        /// <summary>
        /// Returns early when nothing changes. With a cache present, the day list is cleared first
        /// so the following merge inserts every item anew rather than keeping those that compare
        /// equal.
        /// </summary>
        private void AppSettings_IsUse24HourClockChangedEvent(object sender, bool isUse24HourClock) {
            if(isUse24HourClock == Use24HourClock) {
                return;
            }
            Use24HourClock = isUse24HourClock;
            TimeFormat = isUse24HourClock ? "HH:mm" : "hh:mm tt";
            if (FolderCache != null) {
                SelectedDateAppointmentsDataSource.Clear();
                BindFolderData(FolderCache);
            }
        }

        /// <summary>
        /// Calls within a 250 ms window share one bind, which builds the lists from the latest
        /// cache stored when the window ends.
        /// </summary>
        private void BindFolderData(FolderCache folderCache) {
            // Stored before the flag check, so a call inside a pending window still changes what
            // that bind will read. Example: calls at 0, 100 and 200 ms; the first schedules the
            // bind, the others only store, and at about 250 ms the 200 ms cache is bound.
            FolderCache = folderCache;

            if (BindDataThrottlingFlag) return;
            BindDataThrottlingFlag = true;
            Log.D("Calendar", "data binding...");

            // The delay's continuation builds both lists off the main thread, rereading
            // FolderCache to get the latest value.
            Task.Delay(ThrottlingInterval).ContinueWith((_) => {
                folderCache = FolderCache;
                var listSourceAppointments = AppointmentInstanceGenerator.BuildApptsForMonthView(folderCache);
                var appointmentsForDay = AppointmentInstanceGenerator.BuildApptsForDayView(folderCache, SelectedDateTime).ToList();
                // Collection and property updates go to the main thread because views are bound to
                // them.
                return Device.InvokeOnMainThreadAsync(() => {
                    try {
                        Log.D("Calendar", "binding of appointments..");
                        appointmentsForDay.Sort((Appointment x, Appointment y) => x.StartDate.CompareTo(y.StartDate));
                        BindSortedSelectedDayAppointments(appointmentsForDay);
                        StatusMessage = folderCache.SyncResult;
                        // A new instance is assigned, so bindings pick it up only through the
                        // property change raised next.
                        _calendarAppointmentsDataSource = new ObservableCollection<Appointment>(listSourceAppointments);
                        OnPropertyChanged(PropertyNameCalendarAppointmentsDataSource);
                        NewAppointmentsList?.Invoke(listSourceAppointments);
                        // Clearing the flag after publishing lets the next call open a new window.
                        BindDataThrottlingFlag = false;

                    } catch (Exception) {
                        Log.D("Calendar", "BindFolderData was failed");
                    }
                });
            });
        }

        /// <summary>
        /// Returns true only for view mode items; agenda and month both select month view.
        /// </summary>
        public bool HandleCalendarModeSelection(DisplayAction displayAction) {
            switch (displayAction.Name) {
                case MenuItemCalendarDay:
                    ApplyCalendarViewMode(CalendarViewMode.DayView);
                    return true;

                case MenuItemCalendarWeek:
                    ApplyCalendarViewMode(CalendarViewMode.WeekView);
                    return true;

                case MenuItemCalendarAgenda:
                case MenuItemCalendarMonth:
                    ApplyCalendarViewMode(CalendarViewMode.MonthView);
                    return true;

                default:
                    return false;
            }
        }

        /// <summary>
        /// Saves the mode through the use case, then applies it to this view model.
        /// </summary>
        private void ApplyCalendarViewMode(CalendarViewMode calendarViewMode) {
            UpdateCalendarViewModeUseCase.UpdateCalendarViewMode(Folder, calendarViewMode);
            ApplySavedCalendarViewMode(calendarViewMode);
        }

        /// <summary>
        /// The fetch callback runs on a thread-pool thread, so applying the mode is posted to the
        /// main thread.
        /// </summary>
        private void FetchCalendarViewModeUseCase_ViewModeFetchedEvent(CalendarViewMode calendarViewMode) {
            Device.BeginInvokeOnMainThread(() => ApplySavedCalendarViewMode(calendarViewMode));
        }

        /// <summary>
        /// A saved agenda mode is shown as month view; the current time indicator is visible only
        /// in week view.
        /// </summary>
        private void ApplySavedCalendarViewMode(CalendarViewMode calendarViewMode) {
            if (calendarViewMode == CalendarViewMode.AgendaView) {
                calendarViewMode = CalendarViewMode.MonthView;
            }
            CalendarViewMode = calendarViewMode;
            IsCurrentTimeIndicatorVisible = calendarViewMode == CalendarViewMode.WeekView;
        }

        /// <summary>
        /// View mode items are tried first, then the calendar and subfolder toggles; anything else,
        /// including sync source and settings, returns false for the caller to handle.
        /// </summary>
        public bool HandleMenuActionClick(DisplayAction displayAction) {
            if (HandleCalendarModeSelection(displayAction)) {
                return true;
            } else {
                switch (displayAction.Name) {
                    case (MenuItemViewCalendar):
                        IsFoldersView = false;
                        return true;

                    case (MenuItemViewSubfolders):
                        IsFoldersView = true;
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Mode items appear only outside folder view, each disabled when it is the current mode.
        /// Example: calendar view in month mode, no subfolders, sync not available and no user
        /// gives Day, Week, a disabled Month and a disabled Subfolders item.
        /// </summary>
        private IEnumerable<DisplayAction> CreateDisplayActionsList() {
            var result = new LinkedList<DisplayAction>();

            if (!IsFoldersView) {
                result.AddLast(new DisplayAction {
                    Name = MenuItemCalendarDay,
                    IsDisabled = CalendarViewMode == CalendarViewMode.DayView,
                    Title = "Day View"
                });

                result.AddLast(new DisplayAction {
                    Name = MenuItemCalendarWeek,
                    IsDisabled = CalendarViewMode == CalendarViewMode.WeekView,
                    Title = "Week View"
                });

                result.AddLast(new DisplayAction {
                    Name = MenuItemCalendarMonth,
                    IsDisabled = CalendarViewMode == CalendarViewMode.MonthView,
                    Title = "Month View"
                });
            }

            result.AddLast(CreateViewContentDisplayAction(IsFoldersView, Folder.HasSubfolders));

            // The sync source item needs both the user-level sync flag and the per-folder check to
            // pass.
            if (SyncManager.IsUserSyncCan
                && SyncManager.IsSyncFolderAvailable(Folder)) {
                var makeSyncSourceItem = new DisplayAction {
                    Title = "Make Sync Source",
                    Name = MenuItemSyncSource
                };
                result.AddLast(makeSyncSourceItem);
            }

            if(CurrentApp.User != null) {
                var accountSettingsMenuItem = new DisplayAction {
                    Title = "Settings",
                    Name = MenuItemViewSettings
                };
                result.AddLast(accountSettingsMenuItem);
            }

            return result;
        }

        /// <summary>
        /// In calendar view the toggle offers subfolders, disabled when the folder has none; in
        /// subfolder view it offers a return to the calendar.
        /// </summary>
        private DisplayAction CreateViewContentDisplayAction(bool isSubfolderViewVisible, bool hasSubfolders) {
            if (!isSubfolderViewVisible) {
                return new DisplayAction {
                    Title = "Subfolders",
                    Name = MenuItemViewSubfolders,
                    IsDisabled = !hasSubfolders
                };
            } else {
                return new DisplayAction {
                    Title = "View Calendar",
                    Name = MenuItemViewCalendar
                };
            }
        }
    }
}

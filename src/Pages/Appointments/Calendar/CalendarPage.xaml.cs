/*
 * A calendar page for one folder that binds a Telerik RadCalendar and an appointment list to a
 * CalendarViewModel, shows its subfolders, and opens detail or edit pages. Handlers are attached
 * in OnAppearing and detached in OnDisappearing, and each appearance starts a folder sync and a
 * month sync, with the subfolder sync added only on the first appearance. Cache version changes,
 * pull-to-refresh, resume and a cache load for this folder each start a subfolder sync plus an
 * appointment sync. In non-agenda modes the calendar reads CalendarAppointmentsDataSource, and in
 * agenda mode it takes lists pushed through the NewAppointmentsList event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using AsyncAwaitBestPractices.MVVM;
using QuabeRia.Apps.Common.Cache;
using static QuabeRia.Apps.Common.Cache.FolderCache;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Appointments;
using QuabeRia.Apps.Common.Pages.Folders;
using QuabeRia.Apps.Common.Pages.Interfaces;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.ViewModel.Appointments.Calendar;
using QuabeRia.Apps.Common.Views;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Pages.Appointments.Calendar
{
    public partial class CalendarPage : CalendarPageXaml, IDisplayActionsPage
    {
        /// <summary>
        /// The folder this page shows; set once in the constructor and used for syncing, permission
        /// checks and titles.
        /// </summary>
        readonly Folder _folder;
        /// <summary>
        /// Built once in the constructor and re-added each time ApplyToolbarActions runs outside
        /// folders view.
        /// </summary>
        IEnumerable<ToolbarItem> CalendarToolbarItems = null;
        /// <summary>
        /// Keeps the initial subfolder sync and the IsFirstEventLoaded flag to the first
        /// OnAppearing only.
        /// </summary>
        bool hasAppeared = false;
        public CalendarPage(Folder folder, CalendarViewModel viewModel)
        {
            InitializeComponent();
            _folder = folder;
            BindingContext = viewModel;
            subFoldersView.Folder = _folder;
            // Marks this folder as the app's current one; OnAppearing sets it again when the page
            // is shown later.
            CurrentApp.FolderCurrent = folder;
            Title = folder.Name;
            CalendarToolbarItems = CreateCalendarToolbarAction();
            ApplyToolbarActions();
            // Tapping the refresh button runs a refresh that is not flagged as pull-to-refresh.
            btnRefresh.GestureRecognizers.Add(new TapGestureRecognizer() { Command = new Command(() => Refresh(false)) });
            // The activity indicator is drawn at 70% scale on Android and at full size elsewhere.
            activityIndicator.ScaleIndicator = Device.RuntimePlatform == Device.Android ? 0.7 : 1;
        }

        void RadCalendar_DisplayDateChanged(object sender, Telerik.XamarinForms.Common.ValueChangedEventArgs<object> e)
        {
            // The new display date arrives as object and is cast to DateTime; the month sync for
            // it starts without being awaited.
            var displayDate = (DateTime)e.NewValue;
            ViewModel.SyncFolderByMonthAndYearAppointmentsCommand.ExecuteAsync(displayDate);
        }

        /// <summary>
        /// Add event checks folder permissions and opens the editor; Today moves both the display
        /// date and the selected date to today's date.
        /// </summary>
        IEnumerable<ToolbarItem> CreateCalendarToolbarAction()
        {
            return new List<ToolbarItem>() {
                new ToolbarItem
                {
                    Text = "Add event",
                    Icon = (Xamarin.Forms.FileImageSource)"add.png",
                    Command = new AsyncCommand(AddEventItemClicked)
                },
                new ToolbarItem
                {
                    Text = "Today",
                    Order = ToolbarItemOrder.Primary,
                    Command = new Command(()=>
                    {
                        radCalendar.DisplayDate = DateTime.Now.Date;
                        radCalendar.SelectedDate = DateTime.Now.Date;
                    }),
                }
            };
        }

        void ApplyToolbarActions()
        {
            // The toolbar is cleared first, so in folders view it stays empty and otherwise holds
            // only the calendar items.
            ToolbarItems.Clear();

            if (!ViewModel.IsFoldersView)
            {
                foreach (var item in CalendarToolbarItems)
                {
                    ToolbarItems.Add(item);
                }
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            CurrentApp.FolderCurrent = _folder;

            subFoldersView.OnAppearing();

            // Each handler added here is removed in OnDisappearing, which keeps repeated
            // appearances from attaching it twice.
            radCalendar.AppointmentTapped += RadCalendar_OnAppointmentTapped;
            radCalendar.SelectionChanged += RadCalendar_SelectionChanged;
            appointmentsListView.ItemTapped += AppointmentsListView_ItemTapped;
            radCalendar.DisplayDateChanged += RadCalendar_DisplayDateChanged;
            subFoldersView.PullToRefreshEvent += Controls_PullToRefreshEvent;
            subFoldersView.RefreshDataEvent += Controls_RefreshDataEvent;
            CurrentApp.CacheVersionChangedEvent += CurrentApp_CacheVersionChangedEvent;
            CacheApp.Cache.FolderCacheLoadedEvent += Cache_FolderCacheLoadedEvent;

            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            ViewModel.NewAppointmentsList += ViewModel_NewAppointmentsList;

            // Both syncs start without being awaited; the month sync uses the view model's
            // SelectedMonth.
            ViewModel.SyncFolderAppointmentsCommand.ExecuteAsync();
            ViewModel.SyncFolderByMonthAndYearAppointmentsCommand.Execute(ViewModel.SelectedMonth);

            if (!hasAppeared)
            {
                hasAppeared = true;
                ViewModel.IsFirstEventLoaded = true;
                CacheApp.Cache.SyncFolderSubFoldersCommand.ExecuteAsync(new SyncUpdatedData() { Folder = _folder, IsPullToRefresh = false });
            }

            // Reapplies the calendar's appointment source for the current view mode on every
            // appearance.
            ManageAppointmentsSourceSubscriprion(ViewModel.CalendarViewMode);
        }

        protected override void OnDisappearing()
        {
            // Detaching here stops the view model and the app-wide cache events from calling into
            // a page that is no longer shown.
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            ViewModel.NewAppointmentsList -= ViewModel_NewAppointmentsList;

            base.OnDisappearing();

            subFoldersView.OnDisappearing();

            radCalendar.AppointmentTapped -= RadCalendar_OnAppointmentTapped;
            radCalendar.SelectionChanged -= RadCalendar_SelectionChanged;
            appointmentsListView.ItemTapped -= AppointmentsListView_ItemTapped;
            subFoldersView.PullToRefreshEvent -= Controls_PullToRefreshEvent;
            subFoldersView.RefreshDataEvent -= Controls_RefreshDataEvent;
            radCalendar.DisplayDateChanged -= RadCalendar_DisplayDateChanged;
            CurrentApp.CacheVersionChangedEvent -= CurrentApp_CacheVersionChangedEvent;
            CacheApp.Cache.FolderCacheLoadedEvent -= Cache_FolderCacheLoadedEvent;
        }

        public override void OnSleep()
        {
            base.OnSleep();

            subFoldersView.Sleep();
            // Cancels this folder's subfolder sync while asleep; OnResume starts syncing again
            // through Refresh.
            CacheApp.Cache.CancelSyncFolderSubFoldersCommand(_folder);
        }

        public override void OnResume()
        {
            base.OnResume();

            subFoldersView.Resume();
            Refresh();
        }

        public override void PoppedNavigation(Page prevPage)
        {
            base.PoppedNavigation(prevPage);

            // After returning from a pushed page, the custom navigation renderer, when present, is
            // told the page appeared again.
            if (App.CustomNavigationRenderer != null)
                App.CustomNavigationRenderer.OnAppearing();

            // Only when a sync source folder is set is the subfolder list checked against it.
            if (SyncManager.SyncSourceFolderItem != null)
            {
                DataItemList.CheckSyncSourceItem(subFoldersView.SubFolders);
            }
        }


        void CurrentApp_CacheVersionChangedEvent(object sender, EventArgs e)
        {
            Refresh();
        }


        void Cache_FolderCacheLoadedEvent(object sender, EventArgs e)
        {
            // Reacts only to a load event carrying LoadCacheEventArgs for this same folder,
            // matched by Base64EntryId; any other load is ignored.
            if (_folder == null) return;
            var loadArgs = e as LoadCacheEventArgs;
            if (loadArgs != null && loadArgs.FolderCache != null)
            {
                if (loadArgs.FolderCache.Base64EntryId == _folder.Base64EntryId)
                {
                    CacheApp.Cache.SyncFolderSubFoldersCommand.ExecuteAsync(new SyncUpdatedData() { Folder = _folder, IsPullToRefresh = false });
                    ViewModel.SyncFolderAppointmentsCommand.ExecuteAsync();
                }
            }
        }
        void RadCalendar_OnAppointmentTapped(object sender, Telerik.XamarinForms.Input.AppointmentTappedEventArgs e)
        {
            // The tapped item is cast with as, so anything other than an Appointment reaches the
            // details page as null.
            OpenAppointmentDetails(e.Appointment as Appointment);
        }

        void Controls_PullToRefreshEvent(object sender, EventArgs e)
        {
            Refresh(true);
        }

        void Controls_RefreshDataEvent(object sender, EventArgs e)
        {
            Refresh();
        }

        /// <summary>
        /// Starts a subfolder sync and an appointment sync without awaiting either; isPullToRefresh
        /// is passed only to the subfolder sync.
        /// </summary>
        public void Refresh(bool isPullToRefresh = false)
        {
            CacheApp.Cache.SyncFolderSubFoldersCommand.ExecuteAsync(new SyncUpdatedData() { Folder = _folder, IsPullToRefresh = isPullToRefresh });
            ViewModel.SyncFolderAppointmentsCommand.ExecuteAsync();
        }

        public override void OnPushViewController()
        {
            base.OnPushViewController();
            UpdateBackButtonTitle();
        }
        void UpdateBackButtonTitle()
        {
            // Folders view shows the folder name; otherwise the displayed month in the current
            // culture's abbreviated month and four-digit year, per the MMM yyyy format.
            var bckText = ViewModel.IsFoldersView ? _folder.Name : $"{radCalendar.DisplayDate:MMM yyyy}";
            if (App.CustomNavigationRenderer != null) App.CustomNavigationRenderer.UpdateBackButtonTitle(bckText);
        }

        void AppointmentsListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // Pushing the details page is dispatched to the main thread.
            Device.BeginInvokeOnMainThread(async () => await OpenAppointmentDetails(e.Item as Appointment));
        }

        Task OpenAppointmentDetails(Appointment appointment)
        {
            return CurrentApp.PushAsync(new AppointmentDetailsPage(_folder, appointment, this), true);
        }

        void RadCalendar_SelectionChanged(object sender, Telerik.XamarinForms.Common.ValueChangedEventArgs<object> e)
        {
            var selectedDate = radCalendar.SelectedDate;
            // A cleared selection leaves ViewModel.SelectedDateTime at its previous value.
            if (selectedDate != null)
            {
                ViewModel.SelectedDateTime = selectedDate.Value;
            }
        }

        async Task AddEventItemClicked()
        {
            if (_folder != null)
            {
                // A folder without a permission object, or without CanCreateItems, gets an alert
                // and no editor; a null folder skips this check.
                if (_folder.FolderPermission == null || !_folder.FolderPermission.CanCreateItems)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        CurrentApp.MainPage.DisplayAlert("Information!", $"You don't have permissions to add events in \"{_folder.Name}\" folder!", "OK");
                    });
                    return;
                }
            }
            // A new event defaults to the selected calendar date, or to the current date and time
            // when nothing is selected.
            DateTime createdDate = radCalendar.SelectedDate.HasValue ? radCalendar.SelectedDate.Value : DateTime.Now;
            var editAppointmentPage = new EditAppointmentPage(_folder, this, createdDate);
            await CurrentApp.PushAsync(editAppointmentPage, true);
        }

        protected void MoreButton_Clicked(object sender, EventArgs e)
        {
            ShowDisplayAlerts(syncStatusPanel);
        }

        public void ShowDisplayAlerts(View view = null)
        {
            // The menu shows a new list built from ViewModel.MenuActionItems, and the chosen
            // action comes back through DisplayActionClicked.
            Utils.DisplayAlertsCtrl.Show(this, new List<Pages.Interfaces.DisplayAction>(ViewModel.MenuActionItems), DisplayActionClicked, view);
        }

        public void DisplayActionClicked(Pages.Interfaces.DisplayAction displayAction)
        {
            if (displayAction == null) return;
            // The view model gets the first chance; only actions it does not handle reach the name
            // checks below.
            if (ViewModel != null && ViewModel.HandleMenuActionClick(displayAction)) return;

            if (displayAction.Name == "makeSyncSource")
            {
                subFoldersView.MakeSyncFolder(ViewModel.Folder);
            }
            else if (displayAction.Name == "viewSettings")
            {
                CurrentApp.PushAsync(new Common.SettingsPage(), true);
            }
        }

        void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Property names are compared as literal strings, so renaming a view model property
            // stops it from matching here.
            if (e.PropertyName == "IsFoldersView")
            {
                UpdateBackButtonTitle();
                ApplyToolbarActions();
            }
            else if (e.PropertyName == "TimeFormat")
            {
            }
            else if (e.PropertyName == "IsCurrentTimeIndicatorVisible" && ViewModel.IsCurrentTimeIndicatorVisible)
            {
            }
            else if (e.PropertyName == "CalendarViewMode")
            {
                ManageAppointmentsSourceSubscriprion(ViewModel.CalendarViewMode);
            }
            else if (e.PropertyName == "CalendarAppointmentsDataSource")
            {
                ManageAppointmentsSourceSubscriprion(ViewModel.CalendarViewMode);
            }
        }

        void ManageAppointmentsSourceSubscriprion(CalendarViewMode calendarViewMode)
        {
            // In agenda mode the source is left alone here and is set from NewAppointmentsList
            // instead.
            if (calendarViewMode != CalendarViewMode.AgendaView)
            {
                // The selected date is saved before the source changes so it can be reassigned
                // after the null reset below.
                var selDateTmp = this.ViewModel.SelectedDateTime;
                radCalendar.AppointmentsSource = ViewModel.CalendarAppointmentsDataSource;
                if (Device.RuntimePlatform == Device.iOS)/* Bug fix with iOS and appoitment don't display*/
                {
                    radCalendar.SelectedDate = null;
                    radCalendar.SelectedDate = selDateTmp;
                }
            }
        }

        void ViewModel_NewAppointmentsList(IEnumerable<Appointment> appointments)
        {
            // Lists raised while the view is not in agenda mode are ignored.
            if (ViewModel.CalendarViewMode == CalendarViewMode.AgendaView)
            {
                radCalendar.AppointmentsSource = appointments;
            }
        }
    }
    /// <summary>
    /// Maps the app's CalendarViewMode onto Telerik's: Agenda, Day and Week map directly and any
    /// other value, including MonthView, becomes Month. Converting back throws.
    /// </summary>
    public class CalendarViewModeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return (CalendarViewMode)value == CalendarViewMode.AgendaView ? Telerik.XamarinForms.Input.CalendarViewMode.Agenda :
                   (CalendarViewMode)value == CalendarViewMode.DayView ? Telerik.XamarinForms.Input.CalendarViewMode.Day :
                   (CalendarViewMode)value == CalendarViewMode.WeekView ? Telerik.XamarinForms.Input.CalendarViewMode.Week : Telerik.XamarinForms.Input.CalendarViewMode.Month;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}

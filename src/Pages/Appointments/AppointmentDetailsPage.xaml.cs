/*
 * Shows one appointment and lets the user edit or delete it. The constructor seeds the view model
 * with the cached extended appointment, wires the view model's events and starts loading the
 * details, and every later load rewrites the title. A delete goes from an action sheet in
 * DeleteAppointmentRequest to DeleteAppointmentCommand. The view model's finished event with
 * action "delete" then refreshes CalendarPage and pops this page, and also the edit page when the
 * delete began there. Edit opens EditAppointmentPage for one occurrence or for the whole series
 * and hands it this page.
 */
using System;
using QuabeRia.Apps.Common.Cache;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Appointments;
using QuabeRia.Apps.Common.Models.Data;
using QuabeRia.Apps.Common.Pages.Appointments.Calendar;
using QuabeRia.Apps.Common.Pages.Base;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.ViewModel;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Pages.Appointments
{
    public partial class AppointmentDetailsPage : AppointmentDetailsPageXaml
    {
        /// <summary>
        /// DisplayActionSheet returns the text of the tapped button, and that text is compared with
        /// these same constants, so each label is both what is shown and what is matched.
        /// </summary>
        const string EditOccurrence = "Edit This Event Only";
        const string EditSerie = "Edit All Events";
        const string DeleteSingle = "Delete Event";
        const string DeleteOccurrence = "Delete This Event Only";
        const string DeleteMaster = "Delete All Events";

        readonly Folder _folder;
        readonly ToolbarItem _editItemToolbar;

        /// <summary>
        /// The tapped calendar item is matched in the folder cache by id and occurrence index; without
        /// a match its own fields stand in until the details load.
        /// </summary>
        public AppointmentDetailsPage(Folder folder, Appointment appointment, CalendarPage calendarPage)
        {
            InitializeComponent();
            _folder = folder;
            CalendarPage = calendarPage;

            // The lookup uses the folder's cache. When it finds nothing, a stub built from the
            // calendar item's own fields is shown until LoadAppointmentDetailsCommand fills in the
            // rest.
            var details = new AppointmentInstanceGenerator().GetExtendedAppointment(CacheApp.Cache.GetFolderCache(folder), appointment)
                ?? new AppointmentExtended
                {
                    UniqueId = appointment.Uid,
                    OccurrenceIndex = appointment.OccurenceIndex,
                    Subject = appointment.Title,
                    Location = appointment.Location,
                    Start = appointment.StartDate,
                    End = appointment.EndDate,
                    IsAllDay = appointment.IsAllDay
                };
            // BindingContext must be set before the ViewModel uses below, because ViewModel reads
            // it as AppointmetnDetailsViewModel on every access.
            BindingContext = new AppointmetnDetailsViewModel(folder, details);
            Title = details.Subject ?? "";

            _editItemToolbar = new ToolbarItem { Text = "Edit", Command = new Command(EditItemClicked) };
            ToolbarItems.Add(_editItemToolbar);

            // A delete asked for by the view model runs as one from this details page, with
            // isEditPage false.
            ViewModel.AppoinmentDeleteEvent += (s, e) => DeleteAppointmentRequest(false);
            ViewModel.AppoinmentUpdatedFinisedEvent += ViewModel_AppoinmentUpdatedFinisedEvent;
            // The title is set through BeginInvokeOnMainThread, so this works whatever thread
            // raises the event.
            ViewModel.ExecuteLoadDetailsFinishedEvent += (s, e) => Device.BeginInvokeOnMainThread(() => Title = ViewModel.Details?.Subject ?? "");
            // Pull to refresh passes true, while RefreshData passes false for the first load.
            listView.RefreshCommand = new Command(() => ViewModel.LoadAppointmentDetailsCommand.Execute(true));

            RefreshData();
        }

        public CalendarPage CalendarPage { get; }

        public void RefreshData()
        {
            // Does nothing when BindingContext holds no AppointmetnDetailsViewModel.
            ViewModel?.LoadAppointmentDetailsCommand.Execute(false);
        }

        /// <summary>
        /// A series asks whether one occurrence or the whole series goes; a single event only asks
        /// for confirmation.
        /// </summary>
        public async void DeleteAppointmentRequest(bool isEditPage)
        {
            var details = ViewModel?.Details;
            // Nothing happens while details are missing or a command is busy, so a second tap
            // cannot start a second delete.
            if (details == null || ViewModel.IsBusy)
                return;

            // A Cancel tap or a dismissed sheet matches none of the delete labels and ends in the
            // final else.
            var answer = details.Recurrence == null
                ? await DisplayActionSheet("Are you sure you want to delete this event?", "Cancel", null, DeleteSingle)
                : await DisplayActionSheet("This is a repeating event.", "Cancel", null, DeleteOccurrence, DeleteMaster);

            DeleteType deleteType;
            if (answer == DeleteSingle) deleteType = DeleteType.Single;
            else if (answer == DeleteOccurrence) deleteType = DeleteType.Occurrence;
            else if (answer == DeleteMaster) deleteType = DeleteType.Master;
            else return;

            ViewModel.DeleteAppointmentCommand.Execute(new DeleteData { DeleteType = deleteType, IsEditPage = isEditPage });
        }

        void ViewModel_AppoinmentUpdatedFinisedEvent(object sender, EventArgs e)
        {
            var dataEvent = e as DataEventArgs;
            // Only results of the delete action are handled here.
            if (dataEvent == null || dataEvent.ActionName != "delete")
                return;

            Device.BeginInvokeOnMainThread(async () =>
            {
                // A non-empty Response holds the error text, so the alert is shown and the page
                // stays open.
                if (!string.IsNullOrEmpty(dataEvent.Response))
                {
                    await CurrentApp.MainPage.DisplayAlert("Error!", dataEvent.Response, "OK");
                    return;
                }

                // The calendar is refreshed before the pops, so the page revealed underneath shows
                // the list without the deleted event.
                CalendarPage?.Refresh(false);
                // A delete started from the edit page closes that page as well.
                if (dataEvent.IsEditPage)
                    await CurrentApp.PopAsync(false);
                // For a delete started on the edit page there are two pops, first the edit page
                // and then this one.
                await CurrentApp.PopAsync(false);
            });
        }

        async void EditItemClicked()
        {
            var details = ViewModel?.Details;
            if (details == null || ViewModel.IsBusy)
                return;

            // Missing rights count the same as having no edit permission.
            if (details.ItemEffectiveRights == null || !details.ItemEffectiveRights.CanEdit)
            {
                await CurrentApp.MainPage.DisplayAlert("Information!", $"You don't have permissions to edit items in \"{_folder?.Name}\" folder!", "OK");
                return;
            }

            // A non-recurring event always opens as Occurrence.
            var openType = OpenType.Occurrence;
            if (details.Recurrence != null)
            {
                var answer = await DisplayActionSheet(null, "Cancel", null, EditOccurrence, EditSerie);
                if (answer == EditSerie)
                {
                    openType = OpenType.Serie;
                    // Editing the series opens the first occurrence from the view model rather
                    // than the tapped one.
                    details = ViewModel.GetFirstOccurenceAppointment();
                }
                else if (answer != EditOccurrence)
                {
                    // Cancel or a dismissed sheet opens nothing.
                    return;
                }
            }

            await CurrentApp.PushAsync(new EditAppointmentPage(_folder, details, this, openType), true);
        }
    }

    /// <summary>
    /// Closes the generic base over AppointmetnDetailsViewModel, which gives ViewModel its type on
    /// the partial page class.
    /// </summary>
    public abstract class AppointmentDetailsPageXaml : ModelBoundContentPage<AppointmetnDetailsViewModel> { }
}

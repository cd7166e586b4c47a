/*
 * Fills an appointment details panel from the AppointmentDetailsItem set as binding context:
 * location, reminder text, show-as status, a stacked list of attendee names and whether delete is
 * enabled. Every binding context change reruns PopulateDetails, which keeps the item in a field so
 * the delete tap handler can reach its view model later. Exceptions while filling are logged and
 * swallowed, so the labels keep whatever they showed before.
 */
using System;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuabeRia.Apps.Common.Utils;
using Xamarin.Essentials;
using Device = Xamarin.Forms.Device;

namespace QuabeRia.Apps.Common.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AppointmentDetailsView : ContentView
    {
        /// <summary>
        /// Last binding context cast to AppointmentDetailsItem; becomes null when the context is
        /// any other type, which makes the delete tap do nothing.
        /// </summary>
        private AppointmentDetailsItem detailsItem = null;

        public AppointmentDetailsView()
        {
            InitializeComponent();
            // Nothing is shown at construction; the labels are filled only once a binding context
            // is assigned.
            this.BindingContextChanged += AppointmentDetailsView_BindingContextChanged;
        }

        private void AppointmentDetailsView_BindingContextChanged(object sender, EventArgs e)
        {
            PopulateDetails();
        }

        void PopulateDetails()
        {
            try
            {
                // The field is overwritten before the null check, but an early return leaves the
                // labels from the previous item on screen.
                detailsItem = this.BindingContext as AppointmentDetailsItem;
                if (detailsItem == null || detailsItem.Details == null)
                    return;
                AppointmentExtended details = detailsItem.Details;
                this.labLocation.Text = details.Location;
                this.labLocation.IsVisible = !string.IsNullOrEmpty(details.Location);
              
                if (details.IsReminderSet)
                {
                        string minBefore = UtilsCommon.ConvertToReadbleFormat(details.ReminderMinutesBeforeStart);
                        // When the formatted reminder is blank, the label ends up as just "Alert:
                        // " with nothing after it.
                        minBefore = !string.IsNullOrWhiteSpace(minBefore) ? minBefore + " before" : string.Empty;
                        this.labAlert.Text = $"Alert: {minBefore}";
                }
                else
                {
                        this.labAlert.Text = "Alert: None";
                }

                // A null field for the busy status hides the show-as label.
                DetailsField showAsField = AppointmentExtended.GetShowAsField(details.BusyStatus);
                if (showAsField != null)
                {
                    this.labShowAs.Text = "Show As: " + showAsField.Title;
                    this.labShowAs.IsVisible = true;
                }
                else
                    this.labShowAs.IsVisible = false;

                // A fresh stack on every call replaces the previous content, so attendees from an
                // earlier item never accumulate; required names come first, then optional ones,
                // with the same style.
                StackLayout attendesStack = new StackLayout();
                if (details.RequiredAttendees != null)
                {
                    foreach (var item in details.RequiredAttendees)
                    {
                        attendesStack.Children.Add(new Label() { Text = item.Name, Font = Font.SystemFontOfSize(Const._Const.APP_MIDDLE_FONT_SIZE), TextColor = Const._Const.APPOINT_DETAILS_TEXT_COLOR });
                    }
                }
                if (details.OptionalAttendees != null)
                {
                    foreach (var item in details.OptionalAttendees)
                    {
                        attendesStack.Children.Add(new Label() { Text = item.Name, Font = Font.SystemFontOfSize(Const._Const.APP_MIDDLE_FONT_SIZE), TextColor = Const._Const.APPOINT_DETAILS_TEXT_COLOR });
                    }
                }

                // The attendees header appears only when at least one name label was added.
                this.lblAccepted.IsVisible = attendesStack.Children != null && attendesStack.Children.Count > 0;
                this.acceptedContent.Content = attendesStack;

                // Missing rights are treated as no permission to delete.
                bool canDelete = details.ItemEffectiveRights != null && details.ItemEffectiveRights.CanDelete;
                this.deleteBtn.SetEnabled(canDelete);
                // Detaching before attaching keeps a single handler across repeated population, so
                // one tap never triggers more than one delete.
                this.deleteBtn.Tapped -= DeleteBtn_Tapped;
                this.deleteBtn.Tapped += DeleteBtn_Tapped;

            }
            catch (Exception ex)
            {
                Log.Error(ex, false);
            }
        }

        private async void DeleteBtn_Tapped(object sender, EventArgs e)
        {
            // Taps are ignored while the view model reports it is busy.
            if (this.detailsItem != null && this.detailsItem.ViewModel != null && !this.detailsItem.ViewModel.IsBusy)
            {
                this.detailsItem.ViewModel.OnAppoinmentDeleteEvent();
            }
        }
    }
}

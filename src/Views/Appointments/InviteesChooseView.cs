/*
 * Shows two e-mail entries for an appointment's required and optional attendees, prefilled from
 * the appointment. Whatever the user typed is split back into address lists each time the
 * properties are read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.ViewModel;
using QuabeRia.Apps.Common.Views.Base;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Appointments
{
    /// <summary>
    /// Required and optional invitees, typed as e-mail addresses separated by commas or
    /// semicolons.
    /// </summary>
    public class InviteesChooseView : ModelBoundContentView<BaseViewModel>
    {
        static readonly char[] Separators = { ',', ';', ' ' };
        readonly Entry _requiredEntry;
        readonly Entry _optionalEntry;

        public InviteesChooseView(AppointmentExtended apExtended)
        {
            // A plain BaseViewModel serves as the binding context the generic base view requires.
            BindingContext = new BaseViewModel();
            _requiredEntry = new Entry { Placeholder = "Required invitees", Keyboard = Keyboard.Email, Text = JoinAddresses(apExtended.RequiredAttendees) };
            _optionalEntry = new Entry { Placeholder = "Optional invitees", Keyboard = Keyboard.Email, Text = JoinAddresses(apExtended.OptionalAttendees) };
            Content = new StackLayout { Spacing = 0, Children = { new Label { Text = "Invitees" }, _requiredEntry, _optionalEntry } };
        }

        public IEnumerable<string> ListRequiredEmail => SplitAddresses(_requiredEntry.Text);

        public IEnumerable<string> ListOptionalEmail => SplitAddresses(_optionalEntry.Text);

        static string JoinAddresses(Attendee[] attendees)
        {
            // The "; " separator is one that SplitAddresses parses back. A null array gives an
            // empty entry.
            return attendees == null ? "" : string.Join("; ", attendees.Select(a => a.Address));
        }

        static IEnumerable<string> SplitAddresses(string text)
        {
            // Null text gives no addresses. The split runs again on every read of the list
            // properties.
            return (text ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}

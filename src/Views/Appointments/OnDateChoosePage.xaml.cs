/*
 * Lets the user choose how a recurrence ends: never, after a count of occurrences, or on a date.
 * Three list rows act as radio options, a date picker and an occurrence picker hold the values,
 * and UpdateData writes the chosen value into the checked row's phrase. When the page disappears,
 * SaveData packs the choice into a new Recurrence, and that object is passed to the callback
 * supplied by the opener. Nothing is returned until then.
 */
using QuabeRia.Apps.Common.Models.Appointments;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.ViewModel;
using System;
using System.Collections.Generic;
using Telerik.XamarinForms.Input;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.PlatformConfiguration.iOSSpecific;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Views.Appointments
{
    public abstract class OnDateChoosePageXaml : Pages.Base.ModelBoundContentPage<BaseViewModel> { }

    public partial class OnDateChoosePage : OnDateChoosePageXaml
    {
        /// <summary>
        /// The incoming recurrence; it is read only once, in the constructor, to preselect a row.
        /// </summary>
        Recurrence _recurrenceSource = null;
        /// <summary>
        /// Result handed to the callback; it stays null if SaveData fails.
        /// </summary>
        Recurrence _recurrenceEndDateChanged = null;
        Command<Recurrence> _finishEditCommand = null;
        ItemList itemTapped = null;
        DateTime _startDate = DateTime.Now;
        ItemList neverItem = null;
        ItemList numberOccurrencesItem = null;
        ItemList onDateItem = null;
        int maxNumberOccurrences = 999;

        /// <summary>
        /// Handlers are attached before the pickers are filled, so setting their values can run
        /// UpdateData while no row is checked yet; the final UpdateData call sets the correct
        /// phrases.
        /// </summary>
        public OnDateChoosePage(Recurrence recurrenceSource, DateTime startDate, Command<Recurrence> finishEditCommand)
        {
            InitializeComponent();
            BindingContext = new ViewModel.BaseViewModel();
            _startDate = startDate;
            Title = "End repeat";
            _recurrenceSource = recurrenceSource;
            _finishEditCommand = finishEditCommand;
            //Init Data
            List<ItemList> list = new List<ItemList>();
            neverItem = new ItemList() { Name = "Never" };
            list.Add(neverItem);
            numberOccurrencesItem = new ItemList() { Name = "Number of occurrences" };
            list.Add(numberOccurrencesItem);
            onDateItem = new ItemList() { Name = "On Date" };
            list.Add(onDateItem);
            listView.ItemsSource = list;
            listView.ItemTapped += ListView_ItemTapped;
            //Init DatePicker

            datePicker.DateSelected += DatePicker_DateSelected;
            // End dates cannot come before the appointment start, and the picker opens on the
            // start date.
            datePicker.MinimumDate = _startDate;
            datePicker.MaximumDate = new DateTime(2050, 01, 01);
            datePicker.Date = datePicker.MinimumDate;
            //Init occurance Picker

            occurencesPicker.SelectedIndexChanged += OccurencesPicker_SelectedIndexChanged;
            occurencesPicker.Items.Clear();
            // Adds entries for counts 1 through 998, so picker index = count - 1; for example, "3
            // occurrences" is index 2.
            for (int i = 1; i < maxNumberOccurrences; i++)
            {
                string sUnit = i == 1 ? "occurrence" : "occurrences";
                occurencesPicker.Items.Add(i.ToString() + " " + sUnit);
            }
            //Init default selection
            occurencesPicker.SelectedIndex = 0;
            if (_recurrenceSource != null && _recurrenceSource.HasEnd)
            {
                // EndDate takes precedence when both EndDate and NumberOfOccurrences are set.
                if (_recurrenceSource.EndDate != null)
                {
                    onDateItem.IsChecked = true;
                    datePicker.Date = _recurrenceSource.EndDate.Value;
                }
                else if (_recurrenceSource.NumberOfOccurrences != null)
                {
                    numberOccurrencesItem.IsChecked = true;
                    // A count at or above the limit has no entry, so the picker stays on index 0.
                    if (_recurrenceSource.NumberOfOccurrences.Value < maxNumberOccurrences)
                        occurencesPicker.SelectedIndex = _recurrenceSource.NumberOfOccurrences.Value - 1;
                }
            }
            else
            {
                neverItem.IsChecked = true;
            }

            UpdateData();
        }

        /// <summary>
        /// The result is delivered only here, so the opener sees the change after the page leaves
        /// the screen.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            SaveData();
            if (_finishEditCommand != null)
                _finishEditCommand.Execute(_recurrenceEndDateChanged);
        }

        /// <summary>
        /// Clears both phrases first, so at most the checked row shows a value and "Never" shows
        /// none.
        /// </summary>
        void UpdateData()
        {
            onDateItem.FormattedPhrase = "";
            numberOccurrencesItem.FormattedPhrase = "";
            if (onDateItem.IsChecked)
            {
                onDateItem.FormattedPhrase = FormatDateItem(datePicker.Date.Date);
            }
            else if (numberOccurrencesItem.IsChecked)
            {
                // Converts the zero-based index back to a count; index 4 shows "5".
                numberOccurrencesItem.FormattedPhrase = (occurencesPicker.SelectedIndex + 1).ToString();
            }
        }

        /// <summary>
        /// Builds a DailyPattern that carries only the end settings. The opener stores it
        /// separately from the repeat pattern.
        /// </summary>
        void SaveData()
        {
            try
            {
                Recurrence recurrence = new Recurrence.DailyPattern();
                if (onDateItem.IsChecked)
                {
                    recurrence.EndDate = datePicker.Date;
                }
                else if (numberOccurrencesItem.IsChecked)
                {
                    recurrence.NumberOfOccurrences = occurencesPicker.SelectedIndex + 1;
                }
                else
                {
                    // The "Never" choice clears both end fields.
                    recurrence.EndDate = null;
                    recurrence.NumberOfOccurrences = null;
                }
                _recurrenceEndDateChanged = recurrence;
            }
            catch (Exception e)
            {
                Log.Error(e, false);
            }
        }

        void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            itemTapped = e.Item as ItemList;
            // Unchecks all three rows, then checks only the tapped one, so exactly one option is
            // ever checked.
            neverItem.IsChecked = false;
            numberOccurrencesItem.IsChecked = false;
            onDateItem.IsChecked = false;
            if (itemTapped == neverItem)
            {
                neverItem.IsChecked = true;
                // Picker focus changes are queued on the main thread rather than done inside the
                // tap handler.
                Device.BeginInvokeOnMainThread(() =>
                {
                    occurencesPicker.Unfocus();
                    datePicker.Unfocus();
                });
            }
            else if (itemTapped == numberOccurrencesItem)
            {
                numberOccurrencesItem.IsChecked = true;
                Device.BeginInvokeOnMainThread(() =>
                {
                    occurencesPicker.Focus();
                });
            }
            else if (itemTapped == onDateItem)
            {
                onDateItem.IsChecked = true;
                Device.BeginInvokeOnMainThread(() =>
                {
                    datePicker.Focus();
                });
            }
            UpdateData();
        }

        void DatePicker_DateSelected(object sender, DateChangedEventArgs e)
        {
            UpdateData();
        }

        void OccurencesPicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateData();
        }

        /// <summary>
        /// Shared with RepeatChooseView so both screens show end dates in the same text; the
        /// formatted string also goes through UtilsCommon.DateTimeReplace.
        /// </summary>
        public static string FormatDateItem(DateTime dateTime)
        {
            string result = dateTime.ToString(Const.DATE_FORMAT);
            result = UtilsCommon.DateTimeReplace(result);
            return result;
        }
    }
}

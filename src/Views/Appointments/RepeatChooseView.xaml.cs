/*
 * Shows an appointment's recurrence as a compact list: a "Repeat" row, plus an "End Repeat" row
 * when the appointment repeats. Tapping a row pushes RepeatDataPage or OnDateChoosePage with a
 * callback. The callback stores the returned recurrence and rebuilds the rows through UpdateItems.
 * The repeat pattern and the end settings are kept in two separate fields and exposed through two
 * properties. SetStartDate and SetEnabled let the owner set the start date passed to the pages and
 * block taps.
 */
using Autofac;
using QuabeRia.Apps.Common.Models.Appointments;
using QuabeRia.Apps.Common.Pages.Interfaces;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.Views.Base;
using System;
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace QuabeRia.Apps.Common.Views.Appointments
{
    public abstract class RepeatChooseViewXaml : ModelBoundContentView<ViewModel.BaseViewModel>{ }

    public partial class RepeatChooseView : RepeatChooseViewXaml, IEnabledControl
    {
        /// <summary>
        /// Both tracked values start from the appointment's existing recurrence.
        /// </summary>
        AppointmentExtended _apExtended = null;
        Recurrence _recurrenceChanged = null;
        Recurrence _recurrenceEndDateChanged = null;
        ItemList itemTapped = null;
        /// <summary>
        /// Passed to the pushed pages; it stays at construction time unless SetStartDate is called.
        /// </summary>
        DateTime _startDate = DateTime.Now;
        List<ItemList> _listItems = new List<ItemList>();
        ItemList repeatItem = null;
        ItemList endRepeatItem = null;

        public RepeatChooseView(AppointmentExtended apExtended)
        {
            InitializeComponent();
            BindingContext = new ViewModel.BaseViewModel();
            _apExtended = apExtended;
            _recurrenceChanged = _apExtended.Recurrence;
            _recurrenceEndDateChanged = _apExtended.Recurrence;
            _listItems = new List<ItemList>();
            repeatItem = new ItemList() { Name = "Repeat" };
            repeatItem.IsBottomBorder = false;
            _listItems.Add(repeatItem);
            // Not added to the list here; UpdateItems adds it only when the appointment repeats.
            endRepeatItem = new ItemList() { Name = "End Repeat" };
            endRepeatItem.IsBottomBorder = false;
            listView.ItemsSource = _listItems;
            listView.ItemTapped += ListView_ItemTapped;
            listView.HeightRequest = Const._Const.LISTVIEW_ROW_HEIGHT;

            UpdateItems();
        }

        /// <summary>
        /// Rebuilds the rows from the two tracked recurrences, then sizes the list to one row
        /// height per row.
        /// </summary>
        void UpdateItems()
        {
            if (_apExtended == null)
                return;
            Recurrence recurrence = _recurrenceChanged;
            string repeatText = "";
            if (recurrence == null)
                repeatText = "Never";
            else if (recurrence is Recurrence.DailyPattern)
                repeatText = "Daily";
            else if (recurrence is Recurrence.WeeklyPattern)
                repeatText = "Weekly";
            else if ((recurrence is Recurrence.MonthlyPattern) || (recurrence is Recurrence.RelativeMonthlyPattern))
                repeatText = "Monthly";
            else if ((recurrence is Recurrence.YearlyPattern) || (recurrence is Recurrence.RelativeYearlyPattern))
                repeatText = "Yearly";

            repeatItem.FormattedPhrase = repeatText;

            string endRepeatText = "";
            // End text prefers the end-settings result. It falls back to the pattern's own end,
            // which also covers the null that OnDateChoosePage passes when saving fails.
            recurrence = _recurrenceEndDateChanged;
            if (recurrence == null)
                recurrence = _recurrenceChanged;

            if (recurrence == null || (!recurrence.HasEnd))
            {
                endRepeatText = "Never";
            }
            else if (recurrence != null)
            {
                if (recurrence.EndDate != null)
                {
                    endRepeatText = OnDateChoosePage.FormatDateItem(recurrence.EndDate.Value);
                }
                else if (recurrence.NumberOfOccurrences > 0)
                {
                    // For example, an end after 5 occurrences shows "5 occurences".
                    endRepeatText = recurrence.NumberOfOccurrences + " occurences";
                }
            }

            endRepeatItem.FormattedPhrase = endRepeatText;
            if (repeatText != "Never")
            {
                repeatItem.IsBottomBorder = true;
                // A new list is assigned to ItemsSource so the ListView picks up the added or
                // removed row.
                _listItems = new List<ItemList>()
                {
                    repeatItem,
                    endRepeatItem
                };
            }
            else
            {
                repeatItem.IsBottomBorder = false;
                _listItems = new List<ItemList>()
                {
                    repeatItem
                };
            }
            listView.ItemsSource = _listItems;
            listView.HeightRequest = _listItems.Count == 2 ? Const._Const.LISTVIEW_ROW_HEIGHT * 2 : Const._Const.LISTVIEW_ROW_HEIGHT;
        }

        async void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // When SetEnabled(false) has been called, taps are ignored.
            if (!_isEnabledCtrl)
                return;
            itemTapped = e.Item as ItemList;
            if (itemTapped == repeatItem)
            {
                var recurrence = _recurrenceChanged;
                var page = new RepeatDataPage(recurrence, _startDate, new Command<Recurrence>((recurrenceChanged) =>
                {
                    _recurrenceChanged = recurrenceChanged;
                    UpdateItems();
                }));
                await CurrentApp.PushAsync(page);
            }
            else if (itemTapped == endRepeatItem)
            {
                // The end page opens on the last end result, not the pattern, so earlier end
                // choices are kept on reopening.
                var recurrence = _recurrenceEndDateChanged;
                var page = new OnDateChoosePage(recurrence, _startDate, new Command<Recurrence>((recurrenceEndDateChanged) =>
                {
                    _recurrenceEndDateChanged = recurrenceEndDateChanged;
                    UpdateItems();
                }));
                await CurrentApp.PushAsync(page);
            }
        }

        private Command<string> _selectItemCommand;
        /// <summary>
        /// The command is created lazily. Its string argument is ignored, and running it only
        /// refreshes the rows.
        /// </summary>
        public Command<string> SelectItemCommand => _selectItemCommand ??
                                                     (_selectItemCommand = new Command<string>(SelectItemCommandExecute));
        private void SelectItemCommandExecute(string selValue)
        {
            UpdateItems();
        }

        /// <summary>
        /// The end settings arrive as a separate object, so the pattern and its end are read
        /// through two properties.
        /// </summary>
        public Recurrence RecurrenceChanged { get { return _recurrenceChanged; } }
        public Recurrence RecurrenceEndDateChanged { get { return _recurrenceEndDateChanged; } }

        bool _isEnabledCtrl = true;

        public void SetEnabled(bool isEnabled)
        {
            _isEnabledCtrl = isEnabled;
            listView.IsEnabled = isEnabled;
        }

        /// <summary>
        /// Affects only pages pushed after this call; the rows are not refreshed.
        /// </summary>
        public void SetStartDate(DateTime startDate)
        {
            _startDate = startDate;
        }
    }
}

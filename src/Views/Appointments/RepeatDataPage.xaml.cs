/*
 * Edits a recurrence pattern through a list of repeat kinds, a week-day list, and pickers for
 * interval, day of month and month. The constructor seeds every control from the given recurrence,
 * or from the start date where the recurrence lacks a value, before attaching the handlers. Any
 * tap or picker change sets _isChanged. On leaving, the page passes either a rebuilt Recurrence or
 * the original one to the finish command. Kind indices 0 to 4 mean the same thing in KindOf,
 * UpdateControls, IntervalUnits and BuildRecurrence.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuabeRia.Apps.Common.Models.Appointments;
using QuabeRia.Apps.Common.ViewModel;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Appointments
{
    public abstract class RepeatDataPageXaml : Pages.Base.ModelBoundContentPage<BaseViewModel> { }

    /// <summary>
    /// Chooses the repeat kind and its interval, week days, month and day. Like OnDateChoosePage it
    /// reports on leaving; an untouched page returns the recurrence it was given.
    /// </summary>
    public partial class RepeatDataPage : RepeatDataPageXaml
    {
        /// <summary>
        /// The interval picker offers 1 to 99; a larger stored interval is shown as 99.
        /// </summary>
        const int MaxInterval = 99;
        /// <summary>
        /// Indexed by kind. Never and Yearly have no unit because the interval row is hidden for
        /// them.
        /// </summary>
        static readonly string[] IntervalUnits = { "", "day(s)", "week(s)", "month(s)", "" };

        readonly Recurrence _recurrenceSource;
        readonly DateTime _startDate;
        readonly Command<Recurrence> _finishEditCommand;
        readonly List<ItemList> _kinds;
        readonly List<ItemList> _weekDays;
        bool _isChanged;

        public RepeatDataPage(Recurrence recurrence, DateTime startDate, Command<Recurrence> finishEditCommand)
        {
            InitializeComponent();
            BindingContext = new BaseViewModel();
            Title = "Repeat";
            _recurrenceSource = recurrence;
            _startDate = startDate;
            _finishEditCommand = finishEditCommand;

            _kinds = new[] { "Never", "Daily", "Weekly", "Monthly", "Yearly" }.Select(n => new ItemList { Name = n }).ToList();
            // KindOf maps a null or unrecognized recurrence to 0, which is Never.
            _kinds[KindOf(recurrence)].IsChecked = true;
            listView.ItemsSource = _kinds;

            // DayOfTheWeek starts with the seven single days in DayOfWeek order.
            _weekDays = Enum.GetNames(typeof(DayOfWeek)).Select(n => new ItemList { Name = n }).ToList();
            // Without a weekly pattern, the start date's weekday is pre-checked; a Tuesday start
            // checks Tuesday.
            var days = (recurrence as Recurrence.WeeklyPattern)?.DaysOfTheWeek ?? new[] { (DayOfTheWeek)startDate.DayOfWeek };
            // Only values below 7 index the seven-item list; the rest are skipped.
            foreach (var day in days.Where(d => (int)d < 7))
                _weekDays[(int)day].IsChecked = true;
            weekDaysListView.ItemsSource = _weekDays;

            for (int i = 1; i <= MaxInterval; i++)
                intervalPicker.Items.Add(i.ToString());
            for (int i = 1; i <= 31; i++)
                monthDayPicker.Items.Add(i.ToString());
            foreach (var name in Enum.GetNames(typeof(Month)))
                monthPicker.Items.Add(name);

            var interval = (recurrence as Recurrence.IntervalPattern)?.Interval ?? 1;
            // The value is clamped before becoming an index: Interval 0 selects index 0, shown as
            // 1, and 150 selects index 98, shown as 99.
            intervalPicker.SelectedIndex = Math.Min(Math.Max(interval, 1), MaxInterval) - 1;
            var dayOfMonth = recurrence is Recurrence.MonthlyPattern monthly ? monthly.DayOfMonth
                : recurrence is Recurrence.YearlyPattern yearly ? yearly.DayOfMonth : startDate.Day;
            // The day is clamped to 1–31, and the picker index is that day minus one.
            monthDayPicker.SelectedIndex = Math.Min(Math.Max(dayOfMonth, 1), 31) - 1;
            var month = recurrence is Recurrence.YearlyPattern y ? y.Month
                : recurrence is Recurrence.RelativeYearlyPattern ry ? ry.Month : (Month)startDate.Month;
            // The picker index is the month number minus one, matching the +1 in BuildRecurrence.
            monthPicker.SelectedIndex = (int)month - 1;

            UpdateControls();

            // Handlers are attached only after seeding, so the SelectedIndex assignments above do
            // not set _isChanged.
            listView.ItemTapped += ListView_ItemTapped;
            weekDaysListView.ItemTapped += WeekDaysListView_ItemTapped;
            intervalPicker.SelectedIndexChanged += Picker_SelectedIndexChanged;
            monthDayPicker.SelectedIndexChanged += Picker_SelectedIndexChanged;
            monthPicker.SelectedIndexChanged += Picker_SelectedIndexChanged;
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // An untouched page returns the source instance itself. This way, patterns the page
            // cannot rebuild, such as relative monthly ones, survive viewing.
            _finishEditCommand?.Execute(_isChanged ? BuildRecurrence() : _recurrenceSource);
        }

        static int KindOf(Recurrence recurrence)
        {
            // Regenerating patterns show as Daily, and relative patterns show as Monthly or
            // Yearly. If the page is edited, these are rebuilt as the plain pattern.
            if (recurrence is Recurrence.DailyPattern || recurrence is Recurrence.DailyRegenerationPattern) return 1;
            if (recurrence is Recurrence.WeeklyPattern) return 2;
            if (recurrence is Recurrence.MonthlyPattern || recurrence is Recurrence.RelativeMonthlyPattern) return 3;
            if (recurrence is Recurrence.YearlyPattern || recurrence is Recurrence.RelativeYearlyPattern) return 4;
            return 0;
        }

        int SelectedKind => _kinds.FindIndex(k => k.IsChecked);

        void UpdateControls()
        {
            var kind = SelectedKind;
            // The interval row shows for Daily, Weekly and Monthly only; the yearly pattern is
            // built without an interval.
            intervalPanel.IsVisible = kind >= 1 && kind <= 3;
            intervalUnitLabel.Text = IntervalUnits[kind];
            weekDaysListView.IsVisible = kind == 2;
            monthPanel.IsVisible = kind == 4;
            monthDayPanel.IsVisible = kind == 3 || kind == 4;
        }

        /// <summary>
        /// The new pattern keeps the end settings of the given recurrence; the end row edits them
        /// apart.
        /// </summary>
        Recurrence BuildRecurrence()
        {
            // Picker indices map back to values by adding one: index 0 means 1.
            var interval = intervalPicker.SelectedIndex + 1;
            var dayOfMonth = monthDayPicker.SelectedIndex + 1;
            Recurrence recurrence;
            switch (SelectedKind)
            {
                case 1:
                    recurrence = new Recurrence.DailyPattern { Interval = interval };
                    break;
                case 2:
                    // A day's position in _weekDays is its DayOfWeek number, which is cast to
                    // DayOfTheWeek.
                    var days = _weekDays.Where(d => d.IsChecked).Select(d => (DayOfTheWeek)_weekDays.IndexOf(d)).ToList();
                    // If every day was unchecked, the start date's weekday is used, so a weekly
                    // pattern never has an empty day list.
                    if (days.Count == 0)
                        days.Add((DayOfTheWeek)_startDate.DayOfWeek);
                    recurrence = new Recurrence.WeeklyPattern
                    {
                        Interval = interval,
                        DaysOfTheWeek = days,
                        FirstDayOfWeek = (_recurrenceSource as Recurrence.WeeklyPattern)?.FirstDayOfWeek ?? DayOfWeek.Sunday
                    };
                    break;
                case 3:
                    recurrence = new Recurrence.MonthlyPattern { Interval = interval, DayOfMonth = dayOfMonth };
                    break;
                case 4:
                    recurrence = new Recurrence.YearlyPattern { Month = (Month)(monthPicker.SelectedIndex + 1), DayOfMonth = dayOfMonth };
                    break;
                default:
                    // Never yields no recurrence, and no end settings are copied.
                    return null;
            }
            recurrence.StartDate = _startDate;
            // End settings come from the source; a null source leaves them null.
            recurrence.EndDate = _recurrenceSource?.EndDate;
            recurrence.NumberOfOccurrences = _recurrenceSource?.NumberOfOccurrences;
            return recurrence;
        }

        void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            foreach (var kind in _kinds)
                kind.IsChecked = kind == e.Item;
            _isChanged = true;
            UpdateControls();
        }

        void WeekDaysListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item is ItemList day)
            {
                // Tapping toggles the day, so all days can end up unchecked; BuildRecurrence
                // handles that case.
                day.IsChecked = !day.IsChecked;
                _isChanged = true;
            }
        }

        void Picker_SelectedIndexChanged(object sender, EventArgs e)
        {
            _isChanged = true;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Appointments
{
    /// <summary>
    /// A titled date, time and time-zone row of the appointment editor. Zones are listed from
    /// App.MappedTimezones and reported as IANA ids.
    /// </summary>
    public class DateTimeZonePickerView : ContentView
    {
        readonly DatePicker _datePicker;
        readonly TimePicker _timePicker;
        readonly Picker _timeZonePicker;
        readonly List<TzMapper> _timeZones;
        string _timeZoneId;
        bool _isSettingTimeZone;

        public event EventHandler TimeZoneChanged;
        public event EventHandler DateChanged;
        public event EventHandler TimeChanged;

        public DateTimeZonePickerView(string title, DateTime value, string timeZoneId)
        {
            _timeZones = App.MappedTimezones?.ToList() ?? new List<TzMapper>();
            _datePicker = new DatePicker { Date = value.Date };
            _timePicker = new TimePicker { Time = value.TimeOfDay };
            _timeZonePicker = new Picker { Title = "Time Zone", ItemsSource = _timeZones.Select(t => string.IsNullOrEmpty(t.DisplayName) ? t.WindowsId : t.DisplayName).ToList() };
            SetTimeZone(timeZoneId);

            _datePicker.DateSelected += (s, e) => DateChanged?.Invoke(this, EventArgs.Empty);
            _timePicker.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == TimePicker.TimeProperty.PropertyName)
                    TimeChanged?.Invoke(this, EventArgs.Empty);
            };
            _timeZonePicker.SelectedIndexChanged += TimeZonePicker_SelectedIndexChanged;

            Content = new StackLayout
            {
                Spacing = 0,
                Children =
                {
                    new StackLayout
                    {
                        Orientation = StackOrientation.Horizontal,
                        Children = { new Label { Text = title, VerticalOptions = LayoutOptions.Center, HorizontalOptions = LayoutOptions.FillAndExpand }, _datePicker, _timePicker }
                    },
                    _timeZonePicker
                }
            };
        }

        public bool IsAllDay { set => SetAllDayMeeting(value); }

        /// <summary>
        /// A single occurrence keeps the time zone of its series.
        /// </summary>
        public bool IsOccurrenceLimitation { set => _timeZonePicker.IsEnabled = !value; }

        public string TimeZoneValue => _timeZoneId;

        /// <summary>
        /// New appointments are taken to the whole minute; an existing one keeps the seconds it
        /// was loaded with, so an untouched row returns its original value.
        /// </summary>
        public DateTime DateTimeValue(bool isNewAppointment, bool isAllDay = false)
        {
            var result = isAllDay ? _datePicker.Date.Date : _datePicker.Date.Date + _timePicker.Time;
            if (isNewAppointment)
                result = result.AddTicks(-(result.Ticks % TimeSpan.TicksPerMinute));
            return result;
        }

        public void SetTimeZone(string timeZoneId)
        {
            _timeZoneId = timeZoneId;
            _isSettingTimeZone = true;
            _timeZonePicker.SelectedIndex = _timeZones.FindIndex(t => t.MappedIanaIds.Contains(timeZoneId));
            _isSettingTimeZone = false;
        }

        public void SetDateValue(DateTime date)
        {
            _datePicker.Date = date.Date;
        }

        public void SetTimeValue(TimeSpan time)
        {
            _timePicker.Time = time;
        }

        public void SetAllDayMeeting(bool isAllDay)
        {
            _timePicker.IsVisible = !isAllDay;
            _timeZonePicker.IsVisible = !isAllDay;
        }

        /// <summary>
        /// Keeps the fallback id when the chosen zone lists it, so an unchanged zone is not
        /// reported under another of its names.
        /// </summary>
        public string GetIanaTimeZone(string fallback)
        {
            var index = _timeZonePicker.SelectedIndex;
            if (index < 0)
                return _timeZoneId ?? fallback;
            var ids = _timeZones[index].MappedIanaIds;
            return fallback != null && ids.Contains(fallback) ? fallback : _timeZoneId;
        }

        void TimeZonePicker_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (!_isSettingTimeZone && _timeZonePicker.SelectedIndex >= 0)
                _timeZoneId = _timeZones[_timeZonePicker.SelectedIndex].MappedIanaIds.FirstOrDefault();
            TimeZoneChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}

// Stand-in for the Telerik UI for Xamarin package (RadCalendar): a month of day buttons and an appointment list.
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Telerik.XamarinForms.Common;
using Xamarin.Forms;

namespace Telerik.XamarinForms.Common
{
    public class ValueChangedEventArgs<T> : EventArgs
    {
        public ValueChangedEventArgs(T previousValue, T newValue)
        {
            PreviousValue = previousValue;
            NewValue = newValue;
        }

        public T PreviousValue { get; }

        public T NewValue { get; }
    }
}

namespace Telerik.XamarinForms.Input
{
    public enum CalendarViewMode
    {
        Day,
        Week,
        Month,
        Agenda
    }

    public class AppointmentTappedEventArgs : EventArgs
    {
        public AppointmentTappedEventArgs(object appointment)
        {
            Appointment = appointment;
        }

        public object Appointment { get; }
    }

    public class SizeChangedEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Shows the month of DisplayDate as day buttons (a tap selects the day) with arrows to the
    /// next and previous month. Outside Month mode it also lists AppointmentsSource, one tappable
    /// line per appointment.
    /// </summary>
    public class RadCalendar : ContentView
    {
        public static readonly BindableProperty DisplayDateProperty = BindableProperty.Create(nameof(DisplayDate), typeof(DateTime), typeof(RadCalendar), DateTime.Today,
            propertyChanged: (b, o, n) => ((RadCalendar)b).OnDisplayDateChanged(o, n));

        public static readonly BindableProperty SelectedDateProperty = BindableProperty.Create(nameof(SelectedDate), typeof(DateTime?), typeof(RadCalendar), null,
            propertyChanged: (b, o, n) => ((RadCalendar)b).OnSelectedDateChanged(o, n));

        public static readonly BindableProperty AppointmentsSourceProperty = BindableProperty.Create(nameof(AppointmentsSource), typeof(IEnumerable), typeof(RadCalendar), null,
            propertyChanged: (b, o, n) => ((RadCalendar)b).OnAppointmentsSourceChanged(o as INotifyCollectionChanged, n as INotifyCollectionChanged));

        public static readonly BindableProperty ViewModeProperty = BindableProperty.Create(nameof(ViewMode), typeof(CalendarViewMode), typeof(RadCalendar), CalendarViewMode.Month,
            propertyChanged: (b, o, n) => ((RadCalendar)b).BuildAppointments());

        public static readonly BindableProperty IsCurrentTimeIndicatorVisibleProperty = BindableProperty.Create(nameof(IsCurrentTimeIndicatorVisible), typeof(bool), typeof(RadCalendar), false);

        public static readonly BindableProperty TimeFormatProperty = BindableProperty.Create(nameof(TimeFormat), typeof(string), typeof(RadCalendar), null);

        private readonly Label _title = new Label { HorizontalOptions = LayoutOptions.CenterAndExpand, VerticalOptions = LayoutOptions.Center };
        private readonly Grid _days = new Grid { ColumnSpacing = 0, RowSpacing = 0 };
        private readonly StackLayout _appointments = new StackLayout();

        public RadCalendar()
        {
            for (var i = 0; i < 7; i++)
                _days.ColumnDefinitions.Add(new ColumnDefinition());
            var header = new StackLayout
            {
                Orientation = StackOrientation.Horizontal,
                Children =
                {
                    new Button { Text = "<", Command = new Command(() => DisplayDate = DisplayDate.AddMonths(-1)) },
                    _title,
                    new Button { Text = ">", Command = new Command(() => DisplayDate = DisplayDate.AddMonths(1)) }
                }
            };
            Content = new ScrollView { Content = new StackLayout { Children = { header, _days, _appointments } } };
            BuildDays();
        }

        public event EventHandler<AppointmentTappedEventArgs> AppointmentTapped;
        public event EventHandler<ValueChangedEventArgs<object>> DisplayDateChanged;
        public event EventHandler<ValueChangedEventArgs<object>> SelectionChanged;

        public DateTime DisplayDate
        {
            get => (DateTime)GetValue(DisplayDateProperty);
            set => SetValue(DisplayDateProperty, value);
        }

        public DateTime? SelectedDate
        {
            get => (DateTime?)GetValue(SelectedDateProperty);
            set => SetValue(SelectedDateProperty, value);
        }

        public IEnumerable AppointmentsSource
        {
            get => (IEnumerable)GetValue(AppointmentsSourceProperty);
            set => SetValue(AppointmentsSourceProperty, value);
        }

        public CalendarViewMode ViewMode
        {
            get => (CalendarViewMode)GetValue(ViewModeProperty);
            set => SetValue(ViewModeProperty, value);
        }

        public bool IsCurrentTimeIndicatorVisible
        {
            get => (bool)GetValue(IsCurrentTimeIndicatorVisibleProperty);
            set => SetValue(IsCurrentTimeIndicatorVisibleProperty, value);
        }

        public string TimeFormat
        {
            get => (string)GetValue(TimeFormatProperty);
            set => SetValue(TimeFormatProperty, value);
        }

        private DayOfWeek _firstDayOfWeek;

        /// <summary>The native calendar's first weekday, which the platform's renderer sets.</summary>
        public DayOfWeek FirstDayOfWeek
        {
            get => _firstDayOfWeek;
            set
            {
                _firstDayOfWeek = value;
                BuildDays();
            }
        }

        public void RaiseAppointmentTapped(object appointment)
        {
            AppointmentTapped?.Invoke(this, new AppointmentTappedEventArgs(appointment));
        }

        private void OnDisplayDateChanged(object oldValue, object newValue)
        {
            BuildDays();
            DisplayDateChanged?.Invoke(this, new ValueChangedEventArgs<object>(oldValue, newValue));
        }

        private void OnSelectedDateChanged(object oldValue, object newValue)
        {
            BuildDays();
            SelectionChanged?.Invoke(this, new ValueChangedEventArgs<object>(oldValue, newValue));
        }

        private void OnAppointmentsSourceChanged(INotifyCollectionChanged oldSource, INotifyCollectionChanged newSource)
        {
            if (oldSource != null) oldSource.CollectionChanged -= OnAppointmentsChanged;
            if (newSource != null) newSource.CollectionChanged += OnAppointmentsChanged;
            BuildAppointments();
        }

        private void OnAppointmentsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (Device.IsInvokeRequired) Device.BeginInvokeOnMainThread(BuildAppointments);
            else BuildAppointments();
        }

        private void BuildDays()
        {
            var format = CultureInfo.CurrentCulture.DateTimeFormat;
            var first = new DateTime(DisplayDate.Year, DisplayDate.Month, 1);
            _title.Text = first.ToString("MMMM yyyy", format);
            _days.Children.Clear();
            for (var i = 0; i < 7; i++)
                _days.Children.Add(new Label { Text = format.ShortestDayNames[((int)FirstDayOfWeek + i) % 7], HorizontalTextAlignment = TextAlignment.Center }, i, 0);
            var offset = ((int)first.DayOfWeek - (int)FirstDayOfWeek + 7) % 7;
            for (var day = 0; day < DateTime.DaysInMonth(first.Year, first.Month); day++)
            {
                var date = first.AddDays(day);
                var button = new Button { Text = (day + 1).ToString(), Padding = 0, Command = new Command(() => SelectedDate = date) };
                if (SelectedDate?.Date == date) button.BackgroundColor = Color.LightBlue;
                else if (date == DateTime.Today) { button.BorderColor = Color.Gray; button.BorderWidth = 1; }
                _days.Children.Add(button, (offset + day) % 7, 1 + (offset + day) / 7);
            }
        }

        private void BuildAppointments()
        {
            _appointments.Children.Clear();
            if (ViewMode == CalendarViewMode.Month) return;
            foreach (var appointment in (AppointmentsSource ?? new object[0]).Cast<object>().ToList())
            {
                var line = new Label { Text = appointment?.ToString() };
                line.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(() => RaiseAppointmentTapped(appointment)) });
                _appointments.Children.Add(line);
            }
        }
    }
}

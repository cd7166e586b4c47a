
/*
 * A settings list row with two change-notifying flags: whether the 24-hour clock switch is shown,
 * and the switch state. Setting IsUse24Hour also copies the value into SettingsApp.Settings
 * through the OnPropertyChanged override.
 */
namespace QuabeRia.Apps.Common.Views.Settings
{
    /// <summary>
    /// To display items in the calendar settings list
    /// </summary>
    public class CalendarSettingsItemList : ItemList
    {
        public bool Use24HourPresent
        {
            get { return _use24HourPresent; }
            set
            {
                _use24HourPresent = value;
                OnPropertyChanged("Use24HourPresent");
            }
        }
        private bool _use24HourPresent = false;

        public bool IsUse24Hour
        {
            get { return _isUse24Hour; }
            set
            {
                _isUse24Hour = value;
                OnPropertyChanged("IsUse24Hour");
            }
        }
        private bool _isUse24Hour = false;


        public CalendarSettingsItemList()
        {
        }

        public override void OnPropertyChanged(string propertyName)
        {
            base.OnPropertyChanged(propertyName);

            // Only this property is mirrored into the settings. Changes to Use24HourPresent just
            // raise the notification.
            if (propertyName == "IsUse24Hour")
            {
                SettingsApp.Settings.IsUse24HourClock = IsUse24Hour;
            }

        }
    }
}

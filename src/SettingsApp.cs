/*
 * Keeps user preferences in one serializable object, loaded lazily from a per-user file through
 * the file storage service and written back with SaveToFile. The Settings property restores or
 * creates the static instance. It also re-creates the non-serialized event manager, which
 * IsUse24HourClock uses to tell subscribers of changes. Static helpers turn the name-order and
 * weekday enums into DetailsField lists and build a contact's display name according to
 * ContactDisplayAs.
 */
using QuabeRia.Apps.Common.DI;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.Utils;
using AsyncAwaitBestPractices;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using Xamarin.Essentials;

namespace QuabeRia.Apps.Common
{
    [Serializable]
    public class SettingsApp
    {
        private static SettingsApp _settings;
		/// <summary>
		/// Excluded from serialization, so after deserialization it is null until Init runs; the
		/// event add and remove accessors need it to exist.
		/// </summary>
		[NonSerialized]
        private WeakEventManager<bool> _isUse24HourClockChangedEvent;
		public event EventHandler<bool> IsUse24HourClockChangedEvent
        {
            add { _isUse24HourClockChangedEvent.AddEventHandler(value); }
            remove { _isUse24HourClockChangedEvent.RemoveEventHandler(value); }
        }

        public SettingsApp() { }

        void Init()
        {
            if (_isUse24HourClockChangedEvent == null)
                _isUse24HourClockChangedEvent = new WeakEventManager<bool>();
        }

        public static SettingsApp Settings
        {
            get
            {
                // Reads and deserializes the settings file only while no instance is cached. A
                // missing file name, a null read or a result that is not a SettingsApp leaves the
                // field null.
                if (_settings == null)
                {
                    string settFileName = GetSettingsFileName();
                    if (!string.IsNullOrEmpty(settFileName)) {
                        var fsService = DIContainer.Shared.Resolve<IFileStorageService>();
                        byte[] fileBytes = fsService.ReadFile(settFileName);

                        if (fileBytes != null)
                        {
                            _settings = fsService.DeserializeToBytes(fileBytes) as SettingsApp;
                        }
                    }
                }

                // Falls back to defaults when nothing could be loaded.
                if (_settings == null)
                {
                    _settings = new SettingsApp();
                }

                // Called on every access because neither deserialization nor the constructor
                // creates the event manager; Init skips the work when one already exists.
                _settings.Init();

                return _settings;
            }
        }

        private double _cacheVersion = 0;
        public double CacheVersion
        {
            get { return _cacheVersion; }
            set
            {
                _cacheVersion = value;
                // Each assignment writes the whole settings object to disk at once, even when the
                // value is unchanged.
                SaveToFile();
            }
        }

        private ContactNameOrder _contactSortOrder = ContactNameOrder.FirstLast;
        public ContactNameOrder ContactSortOrder
        {
            get { return _contactSortOrder; }
            set
            {
                _contactSortOrder = value;
            }
        }

        private ContactNameOrder _contactDisplayAs = ContactNameOrder.FirstLast;
        public ContactNameOrder ContactDisplayAs
        {
            get { return _contactDisplayAs; }
            set
            {
                _contactDisplayAs = value;
            }
        }

        public WeekDay FirstWeekDay { get; set; }

        private bool _use24HourClock;
        public bool IsUse24HourClock
        {
            get => _use24HourClock;
            set
            {
                // The event fires only on a real change, passing the new value.
                if (_use24HourClock != value) {
                    _use24HourClock = value;
                    _isUse24HourClockChangedEvent.RaiseEvent(this, value, nameof(IsUse24HourClockChangedEvent));
                }
            }
        }

        public const string PROPERTY_NAME_IS_USE_24_HOUR_CLOCK = nameof(IsUse24HourClock);

        public static string ContactNameOrderToString(ContactNameOrder contactNameOrder)
        {
            switch (contactNameOrder)
            {
                case ContactNameOrder.FirstLast:
                    return "First, Last";
                case ContactNameOrder.LastFirst:
                    return "Last, First";
            }
            // Any other enum value maps to an empty title.
            return "";
        }

        public static List<DetailsField> GetContactNameOrderValues()
        {
            var lst = new List<ContactNameOrder>((ContactNameOrder[])Enum.GetValues(typeof(ContactNameOrder)));
            var res = new List<DetailsField>();
            foreach (var cno in lst)
            {
                // Value holds the enum member name, so a selection can be turned back with
                // Enum.Parse.
                res.Add(new DetailsField() { Title = ContactNameOrderToString(cno), Value = cno.ToString() });
            }
            return res;
        }

        public static List<DetailsField> GetWeekDayBeginValues()
        {
            var lst = new List<WeekDay>((WeekDay[])Enum.GetValues(typeof(WeekDay)));
            var res = new List<DetailsField>();
            foreach (var wd in lst)
            {
                res.Add(new DetailsField() { Title = wd.ToString(), Value = wd.ToString() });
            }
            return res;
        }

        public static string GetContactName(ContactDetails contactDetails)
        {
            string res = "";
            if (contactDetails == null)
                return res;
            // With FirstName "A" and LastName "B", FirstLast gives "A B" and LastFirst gives "B
            // A". With LastName null, LastFirst gives " A", which is trimmed to "A". The display
            // name is used only when both name parts are empty.
            if (!string.IsNullOrEmpty(contactDetails.FirstName) || !string.IsNullOrEmpty(contactDetails.LastName))
            {
                if (Settings.ContactDisplayAs == ContactNameOrder.FirstLast)
                    res = contactDetails.FirstName + " " + contactDetails.LastName;
                else if (Settings.ContactDisplayAs == ContactNameOrder.LastFirst)
                    res = contactDetails.LastName + " " + contactDetails.FirstName;
                res = res.Trim(' ');
            }
            else if (!string.IsNullOrEmpty(contactDetails.DisplayName))
            {
                if (Settings.ContactDisplayAs == ContactNameOrder.FirstLast)
                    res = contactDetails.DisplayName;
                else if (Settings.ContactDisplayAs == ContactNameOrder.LastFirst)
                {
                    // The reversed form comes from the contact model itself.
                    res = contactDetails.DisplayNameReverse;
                }
            }
            return res;
        }

        static string GetSettingsFileName()
        {
            string fileName = "";
            var udPath = UtilsCommon.GetUserDirectoryPath();
            if (!string.IsNullOrEmpty(udPath))
            {
                // The suffix is appended without a separator, so a user path of /u/x gives
                // /u/x_settings. An empty path disables loading and saving.
                fileName = udPath + "_settings";
            }
            return fileName;
        }

        public bool SaveToFile()
        {
            // Returns false when serialization yields null, when there is no file name, or when
            // any step throws; in that last case the exception is logged.
            bool res = false;
            try
            {
                var fsService = DIContainer.Shared.Resolve<IFileStorageService>();
                byte[] stBytes = fsService.SerializeToBytes(this);
                if (stBytes == null)
                    return false;
                string settFileName = GetSettingsFileName();
                if (!string.IsNullOrEmpty(settFileName))
                {
                    res = fsService.SaveFile(new MemoryStream(stBytes), settFileName);
                }
            }
            catch (Exception e)
            {
                Log.Error(e, false);
            }

            return res;
        }

    }
}

/*
 * Builds the calendar settings page from up to two rows, week start and 24-hour clock, each seeded
 * from SettingsApp.Settings; the week-start row is left out on Android. Tapping week start pushes
 * a SelectItemPage wired to SelectItemCommand, whose callback parses the chosen value into
 * FirstWeekDay. The 24-hour row writes its own setting, and OnDisappearing saves the settings to
 * file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.XamarinForms.DataControls.ListView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using static QuabeRia.Apps.Common.Const;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Pages.Base;
using QuabeRia.Apps.Common.Pages.Contacts;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.ViewModel;
using QuabeRia.Apps.Common.Pages.Interfaces;

namespace QuabeRia.Apps.Common.Views.Settings
{
    public partial class CalendarSettingsPage : CalendarSettingsPageXaml, IEnabledControl
    {
        private Command<DetailsField> _selectItemCommand;

        /// <summary>
        /// Created on first access and then reused, so each SelectItemPage pushed from here gets
        /// the same command instance.
        /// </summary>
        public Command<DetailsField> SelectItemCommand => _selectItemCommand ?? (_selectItemCommand = new Command<DetailsField>(SelectItemCommandExecute));

        /// <summary>
        /// Remembers the last tapped row so the selection callback, which runs later from the
        /// pushed page, knows which setting to change.
        /// </summary>
        private CalendarSettingsItemList itemTapped = null;
        /// <summary>
        /// Stays null on Android, where this row is never created.
        /// </summary>
        private CalendarSettingsItemList weekStartItem = null;
        private CalendarSettingsItemList use24hourItem = null;
        private bool _isEnabledCtrl = true;

        public CalendarSettingsPage()
        {
            InitializeComponent();

            BindingContext = new BaseViewModel();

            Title = "Calendar settings";

            List<CalendarSettingsItemList> Items = new List<CalendarSettingsItemList>();

            if (Device.RuntimePlatform != Device.Android) //does not work on Android
            {
                weekStartItem = new CalendarSettingsItemList { Name = "Week start" };
                weekStartItem.FormattedPhrase = SettingsApp.Settings.FirstWeekDay.ToString();
                Items.Add(weekStartItem);
            }

            use24hourItem = new CalendarSettingsItemList { Name = "Use 24-hour clock" };
            use24hourItem.Use24HourPresent = true;
            // Assigning this writes the value back into SettingsApp.Settings through the row's
            // OnPropertyChanged override.
            use24hourItem.IsUse24Hour = SettingsApp.Settings.IsUse24HourClock;
            Items.Add(use24hourItem);
           
            listView.ItemsSource = Items;
            listView.SelectedItemStyle = new ListViewItemStyle();
            listView.SelectedItemStyle.BackgroundColor = _Const.LISTVIEW_BORDER_COLOR;
            listView.PressedItemStyle = new ListViewItemStyle();
            listView.PressedItemStyle.BackgroundColor = _Const.LISTVIEW_BORDER_COLOR;
            listView.PressedItemStyle.BorderColor = Color.Transparent;
            listView.ItemTapped += ListView_ItemTapped;
            // Sizes the list to fit its rows exactly: two rows give 2 × LISTVIEW_ROW_HEIGHT, and
            // one row on Android gives 1 ×.
            listView.HeightRequest = _Const.LISTVIEW_ROW_HEIGHT * Items.Count;

        }


        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            SettingsApp.Settings.SaveToFile(); //saves any changes made to the settings in this View

        }


        private async void ListView_ItemTapped(object sender, ItemTapEventArgs e)
        {
            //check if this item or the entire list is supposed to be enabled at all
            if (!_isEnabledCtrl) return;

            itemTapped = e.Item as CalendarSettingsItemList;

            if (itemTapped == weekStartItem)
            {
                List<DetailsField> availableFields = SettingsApp.GetWeekDayBeginValues();
                // Preselects the entry whose Value equals the current FirstWeekDay name, or
                // nothing (null) if none matches.
                var weekDayField = availableFields.FirstOrDefault(x => x.Value == SettingsApp.Settings.FirstWeekDay.ToString());

                SelectItemPage selectItemPage = new SelectItemPage("Week start", SettingsApp.GetWeekDayBeginValues(), SelectItemCommand);
                selectItemPage.SelectedField = weekDayField;

                await CurrentApp.PushAsync(selectItemPage);
            }
        }


        private void SelectItemCommandExecute(DetailsField selField)
        {
            // Ignores empty selections, so Enum.Parse is only reached with text to parse.
            if (selField == null || string.IsNullOrEmpty(selField.Value)) return;

            try
            {
                // Value must be a WeekDay name or a numeric string. Anything else throws and is
                // logged, leaving the setting unchanged.
                WeekDay newWeekDay = (WeekDay)Enum.Parse(typeof(WeekDay), selField.Value);

                if (itemTapped == weekStartItem)
                {
                    SettingsApp.Settings.FirstWeekDay = newWeekDay;
                    weekStartItem.FormattedPhrase = newWeekDay.ToString();
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }


        /// <summary>
        /// Sets the flag that makes ListView_ItemTapped return early, and also disables the list
        /// control itself.
        /// </summary>
        public void SetEnabled(bool isEnabled)
        {
            _isEnabledCtrl = isEnabled;
            listView.IsEnabled = isEnabled;
        }
    }


    /// <summary>
    /// Gives the page a non-generic base type over ModelBoundContentPage&lt;BaseViewModel&gt;.
    /// </summary>
    public abstract class CalendarSettingsPageXaml : ModelBoundContentPage<BaseViewModel>
    {
    }
}

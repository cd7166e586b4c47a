/*
 * Shows two contact-name settings rows, "Sort order" and "Display as", each captioned with the
 * current value from SettingsApp.Settings. Tapping a row records it in itemTapped and pushes a
 * SelectItemPage. That page opens on the current value and is handed SelectItemCommand. When the
 * picker runs the command, the chosen value is parsed into ContactNameOrder, written to the
 * setting that matches itemTapped, and the row's caption is refreshed. Settings are written to
 * file whenever the page disappears, and SetEnabled can block taps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Telerik.XamarinForms.DataControls.ListView;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuabeRia.Apps.Common.Pages.Base;
using QuabeRia.Apps.Common.Pages.Contacts;
using QuabeRia.Apps.Common.Pages.Interfaces;
using static QuabeRia.Apps.Common.Const;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.ViewModel;

namespace QuabeRia.Apps.Common.Views.Settings
{
    public partial class ContactsSettingsPage : ContactsSettingsPageXaml, IEnabledControl
    {
        private Command<DetailsField> _selectItemCommand;

        /// <summary>
        /// Created on first access and reused afterwards, so every SelectItemPage pushed from this
        /// page gets the same command instance.
        /// </summary>
        public Command<DetailsField> SelectItemCommand
        {
            get
            {
                return _selectItemCommand ?? (_selectItemCommand = new Command<DetailsField>(SelectItemCommandExecute));
            }
        }

        /// <summary>
        /// Written by the tap handler and read later by SelectItemCommandExecute, so the picker's
        /// result goes to whichever row was tapped last.
        /// </summary>
        private ItemList itemTapped = null;

        /// <summary>
        /// Rows are identified by reference, not by Name, in both the tap handler and the command
        /// handler.
        /// </summary>
        private ItemList sortOrderItem = null;
        private ItemList displayAsItem = null;

        /// <summary>
        /// Starts true; only SetEnabled changes it.
        /// </summary>
        private bool _isEnabledCtrl = true;

        public ContactsSettingsPage()
        {
            InitializeComponent();

            BindingContext = new BaseViewModel();

            Title = "Contact settings";
            
            List<ItemList> items = new List<ItemList>();

            sortOrderItem = new ItemList { Name = "Sort order" };
            // The caption shows the stored enum value converted to text by SettingsApp.
            sortOrderItem.FormattedPhrase = SettingsApp.ContactNameOrderToString(SettingsApp.Settings.ContactSortOrder);
            items.Add(sortOrderItem);

            displayAsItem = new ItemList { Name = "Display as" };
            displayAsItem.FormattedPhrase = SettingsApp.ContactNameOrderToString(SettingsApp.Settings.ContactDisplayAs);
            items.Add(displayAsItem);

            listView.ItemsSource = items;
            listView.SelectedItemStyle = new ListViewItemStyle();
            listView.SelectedItemStyle.BackgroundColor = _Const.LISTVIEW_BORDER_COLOR;
            listView.PressedItemStyle = new ListViewItemStyle();
            listView.PressedItemStyle.BackgroundColor = _Const.LISTVIEW_BORDER_COLOR;
            listView.PressedItemStyle.BorderColor = Color.Transparent;
            listView.ItemTapped += ListView_ItemTapped;
            // One row height per item, so with the two rows the list is twice
            // _Const.LISTVIEW_ROW_HEIGHT tall.
            listView.HeightRequest = _Const.LISTVIEW_ROW_HEIGHT * items.Count;
        }
        
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            // This runs whenever the page is hidden, so changes made through the picker are
            // written to file.
            SettingsApp.Settings.SaveToFile();
        }

        private async void ListView_ItemTapped(object sender, ItemTapEventArgs e)
        {
            // While disabled, taps are ignored and itemTapped keeps its previous row.
            if (!_isEnabledCtrl)
                return;

            // A tapped item that is not an ItemList becomes null, matches neither row, and falls
            // through with the sort-order defaults below.
            itemTapped = e.Item as ItemList;

            string title = "";
            // Defaults to the sort order, which is also the value kept when neither row matches.
            ContactNameOrder itemContactNameOrder = SettingsApp.Settings.ContactSortOrder;
            if (itemTapped == sortOrderItem)
            {
                title = "Sort order";
                itemContactNameOrder = SettingsApp.Settings.ContactSortOrder;
            }
            else if (itemTapped == displayAsItem)
            {
                title = "Display as";
                itemContactNameOrder = SettingsApp.Settings.ContactDisplayAs;
            }

            List<DetailsField> availableFields = SettingsApp.GetContactNameOrderValues();
            // Settings values are matched by the enum's name text; if no field carries that name,
            // selectedField is null and the picker opens with nothing preselected.
            DetailsField selectedField = availableFields.FirstOrDefault(x => x.Value == itemContactNameOrder.ToString());
                                    
            // The two false flags are passed through unchanged to SelectItemPage.
            SelectItemPage selectItemPage = new SelectItemPage(title, SettingsApp.GetContactNameOrderValues(), SelectItemCommand, false, false);
            selectItemPage.SelectedField = selectedField;

            await CurrentApp.PushAsync(selectItemPage);
        }

        /// <summary>
        /// Invoked by SelectItemPage with the chosen field.
        /// </summary>
        private void SelectItemCommandExecute(DetailsField selField)
        {
            // A null field or empty value leaves both settings untouched.
            if (selField == null || string.IsNullOrEmpty(selField.Value))
                return;

            try
            {
                // Enum.Parse throws when the text is not a member name of ContactNameOrder; the
                // catch below logs this and leaves the settings unchanged.
                ContactNameOrder contactNameOrder = (ContactNameOrder)Enum.Parse(typeof(ContactNameOrder), selField.Value);
                // itemTapped still holds the row set by the last tap, because the picker was
                // opened from that tap.
                if (itemTapped == sortOrderItem)
                {
                    SettingsApp.Settings.ContactSortOrder = contactNameOrder;
                    sortOrderItem.FormattedPhrase = SettingsApp.ContactNameOrderToString(SettingsApp.Settings.ContactSortOrder);
                }
                else if (itemTapped == displayAsItem)
                {
                    SettingsApp.Settings.ContactDisplayAs = contactNameOrder;
                    displayAsItem.FormattedPhrase = SettingsApp.ContactNameOrderToString(SettingsApp.Settings.ContactDisplayAs);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex);
            }
        }

        /// <summary>
        /// Disables the list visually and also sets the flag checked by the tap handler.
        /// </summary>
        public void SetEnabled(bool isEnabled)
        {
            _isEnabledCtrl = isEnabled;
            listView.IsEnabled = isEnabled;
        }
    }

    /// <summary>
    /// Fixes the page's model type to BaseViewModel, so the partial class above can derive from a
    /// non-generic base.
    /// </summary>
    public abstract class ContactsSettingsPageXaml : ModelBoundContentPage<BaseViewModel>
    {
    }
}

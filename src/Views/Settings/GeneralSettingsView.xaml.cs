/*
 * Shows the general settings view, with two rows that open the contact and calendar settings
 * pages. It also shows a cache-size label with a clear button, and a tap area that opens the
 * native sync settings page resolved from DIContainer. The cache label is set once at
 * construction. It is refreshed from ClearCachedEvent only while the view is shown, because it
 * subscribes in OnAppearing and unsubscribes in OnDisappearing. SetEnabled switches off row
 * navigation, and hiding the view clears any list selection.
 */
using System.Collections.Generic;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Telerik.XamarinForms.DataControls.ListView;
using QuabeRia.Apps.Common.Pages.Interfaces;
using static QuabeRia.Apps.Common.Const;
using QuabeRia.Apps.Common.ViewModel;
using System;
using QuabeRia.Apps.Common.Cache;
using QuabeRia.Apps.Common.Views.Base;
using QuabeRia.Apps.Common.DI;
using System.Runtime.CompilerServices;

namespace QuabeRia.Apps.Common.Views.Settings
{
    public partial class GeneralSettingsView : GeneralSettingsViewXaml, IEnabledControl
    {
        private Command<string> _selectItemCommand;

        public Command<string> SelectItemCommand
        {
            get
            {
                return _selectItemCommand ?? (_selectItemCommand = new Command<string>(SelectItemCommandExecute));
            }
        }

        /// <summary>
        /// Holds the last row tapped; rows are compared by reference to pick the page to open.
        /// </summary>
        private ItemList itemTapped = null;

        private ItemList contactsSettingsItem = null;
        private ItemList calendarsSettignsItem = null;
        
        private bool _isEnabledCtrl = true;

        public GeneralSettingsView()
        {
            InitializeComponent();

            BindingContext = new BaseViewModel();
            
            List<ItemList> items = new List<ItemList>();

            contactsSettingsItem = new ItemList { Name = "Contacts" };
            items.Add(contactsSettingsItem);

            calendarsSettignsItem = new ItemList { Name = "Calendars" };
            items.Add(calendarsSettignsItem);

            // Read once here; later values arrive only through Cache_ClearCachedEvent.
            string cacheSize = CacheApp.Cache.GetCacheSize();
            labCacheSize.Text = "Cache (" + cacheSize + ")";

            // The clear button is driven by a tap recognizer bound to ClearCacheCommand, so it
            // needs no Clicked event.
            btnClearCache.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = ClearCacheCommand
            });

            listView.ItemsSource = items;
            listView.SelectedItemStyle = new ListViewItemStyle();
            listView.SelectedItemStyle.BackgroundColor = _Const.LISTVIEW_BORDER_COLOR;
            listView.ItemTapped += ListView_ItemTapped;
            // Sized for exactly the two rows added above.
            listView.HeightRequest = _Const.LISTVIEW_ROW_HEIGHT*2;
            
            // Tapping this view runs ShowNativeSyncOptionsCommand, which pushes the native sync
            // page.
            nativeSyncEnablingView.GestureRecognizers.Add(new TapGestureRecognizer
            {
                Command = ShowNativeSyncOptionsCommand
            });
        }

        public override void OnAppearing()
        {
            base.OnAppearing();
            // Subscribing here and unsubscribing in OnDisappearing limits cache notifications to
            // the time the view is visible.
            CacheApp.Cache.ClearCachedEvent += Cache_ClearCachedEvent;
        }

        public override void OnDisappearing()
        {
            base.OnDisappearing();
            CacheApp.Cache.ClearCachedEvent -= Cache_ClearCachedEvent;

            // The selection is cleared on the main thread, so a row is not left highlighted when
            // the view is shown again.
            Device.BeginInvokeOnMainThread(() =>
            {
                if (listView.SelectedItems != null && listView.SelectedItems.Count > 0)
                    listView.SelectedItems.Clear();
            });
        }

        private void Cache_ClearCachedEvent(object sender, EventArgs e)
        {
            // The cache size is re-read and the label updated on the main thread, whatever thread
            // raised the event.
            Device.BeginInvokeOnMainThread(() => {
                string sizeStr = CacheApp.Cache.GetCacheSize();
                labCacheSize.Text = "Cache (" + sizeStr + ")";
            });
        }

        private async void ListView_ItemTapped(object sender, ItemTapEventArgs e)
        {
            // While disabled, taps open nothing.
            if (!_isEnabledCtrl)
                return;

            itemTapped = e.Item as ItemList;

            if (itemTapped == contactsSettingsItem)
            {
                // A new settings page is built for each tap, so each one reads the current
                // settings in its constructor.
                ContactsSettingsPage contactsSettingsPage = new ContactsSettingsPage();
                await CurrentApp.PushAsync(contactsSettingsPage);
            }
            else if (itemTapped == calendarsSettignsItem)
            {
                CalendarSettingsPage calendarSettingsPage = new CalendarSettingsPage();
                await CurrentApp.PushAsync(calendarSettingsPage);
            }
        }

        private void SelectItemCommandExecute(string selValue)
        {
            
        }

        public void SetEnabled(bool isEnabled)
        {
            // Sets the flag checked by ListView_ItemTapped and also disables the list control
            // itself.
            _isEnabledCtrl = isEnabled;
            listView.IsEnabled = isEnabled;
        }
                
        private Command _clearCacheCommand;
        /// <summary>
        /// Created on first access and reused, and bound to the clear button's tap recognizer in
        /// the constructor.
        /// </summary>
        public Command ClearCacheCommand
        {
            get
            {
                return _clearCacheCommand ?? (_clearCacheCommand = new Command(ExecuteClearCacheCommand));
            }
        }

        private void ExecuteClearCacheCommand()
        {
            // The label is not changed here; it updates only if the cache raises ClearCachedEvent
            // while the view is subscribed.
            CacheApp.Cache.ClearCache(true);
        }

        private Command _showNativeSyncOptionsCommand;
        public Command ShowNativeSyncOptionsCommand
        {
            get
            {
                return _showNativeSyncOptionsCommand ?? (_showNativeSyncOptionsCommand = new Command(ExecuteShowNativeSyncOptionsCommand));
            }
        }

        /// <summary>
        /// The page is resolved from DIContainer on each tap, so its constructor dependencies come
        /// from the container.
        /// </summary>
        private async void ExecuteShowNativeSyncOptionsCommand()
        {
            await CurrentApp.PushAsync(DIContainer.Shared.Resolve<NativeSyncSettingsPage>());
        }
    }

    /// <summary>
    /// Fixes the view's model type to BaseViewModel for the partial class above.
    /// </summary>
    public abstract class GeneralSettingsViewXaml : ModelBoundContentView<BaseViewModel>
    {
    }
}

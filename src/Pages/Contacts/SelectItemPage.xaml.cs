/*
 * Presents a list of DetailsField entries to pick from and hands the chosen field back through a
 * Command<DetailsField>. Populate copies the fields into ItemList rows, optionally sorted with a
 * "None" entry pinned first. A pick is taken on tap, or from the selected row when a Save toolbar
 * item is shown. SaveItemClicked maps the row back to its field, pops this page and runs the
 * command. A field named "notes" goes through NotesEditPage first, and a cancelled notes edit also
 * pops this page in PoppedNavigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuabeRia.Apps.Common.Views;

namespace QuabeRia.Apps.Common.Pages.Contacts
{
    public partial class SelectItemPage : SelectItemPageXaml
    {
        /// <summary>
        /// This is the same list object the caller passed in, and Populate reorders it in place
        /// when sorting is on.
        /// </summary>
        private List<DetailsField> _listData = null;
        private Command<DetailsField> _okCommand = null;
        private bool _isSaveButton = false;
        private bool _isSortData = false;
        /// <summary>
        /// True only while the SelectedField setter body runs, and ListView_ItemTapped does not
        /// auto-save while it is set.
        /// </summary>
        private bool _isSelectedValueProcessing = false;

        private DetailsField _selectedField = null;

        /// <summary>
        /// Write-only. Preselects the first row whose Name matches the field's Name, or else whose
        /// Value matches its Value. The selection and the Android-only scroll are posted to the
        /// main thread, so they take effect after the setter returns. Rows are searched only when
        /// ItemsSource is the List&lt;ItemList&gt; that Populate builds.
        /// </summary>
        public DetailsField SelectedField
        {
            set
            {
                _isSelectedValueProcessing = true;

                _selectedField = value;
                if (_selectedField != null && listView.ItemsSource is List<ItemList>)
                {
                    var itemsList = (List<ItemList>) listView.ItemsSource;
                    var itemFound = (from x in itemsList
                        where (x.Name != null && x.Name == _selectedField.Name) || (x.Value != null && x.Value == _selectedField.Value)
                        select x).FirstOrDefault();
                    if (itemFound != null)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            listView.SelectedItem = itemFound;
                            if (Device.RuntimePlatform == Device.Android) // Android only row scroll method
                            {
                                listView.ScrollTo(itemFound, ScrollToPosition.Center, false);
                            }
                        });

                    }
                }
                _isSelectedValueProcessing = false;
            }
        }

        ItemList itemTapped = null;
        /// <summary>
        /// Set when the notes page reports a cancel with null, and PoppedNavigation then pops this
        /// page as well.
        /// </summary>
        bool _isNeedPopPage = false;

        public SelectItemPage(string title, List<DetailsField> listData, Command<DetailsField> okCommand, bool isSaveButton=false, bool isSortData=true)
        {
            this.InitializeComponent();
            BindingContext = new BaseViewModel();

            Title = title;
            _listData = listData;
            _okCommand = okCommand;
            _isSaveButton = isSaveButton;
            _isSortData = isSortData;

            NavigationPage.SetBackButtonTitle(this, "Cancel");
            if (isSaveButton)
            {
                var saveItem = new ToolbarItem
                {
                    Text = "Save",
                    Command = new Command(SaveItemClicked)
                };
                ToolbarItems.Add(saveItem);
            }

            listView.ItemTapped += ListView_ItemTapped;

            Populate();
        }

        private void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            itemTapped = e.Item as ItemList;
            // With a Save button, a tap only selects the row and the user commits with Save.
            // Without one, a tap commits the tapped row at once.
            if (!_isSaveButton)
            {
                if (!_isSelectedValueProcessing)
                {
                    SaveItemClicked(e.Item);
                }
            }
        }

        private void Populate()
        {
            if (_listData == null) return;

            // Example: names b, NONE, a become NONE, a, b. The "None" match is found without
            // regard to case, only the first one is pinned, and it is removed before sorting so it
            // lands at index 0.
            if (_isSortData)
            {
                var noneField = (from f in _listData
                                 where f.Name != null && f.Name.ToLower() == ("None").ToLower()
                                 select f).FirstOrDefault();
                if (noneField != null)
                {
                    _listData.Remove(noneField);
                }
                // string.Compare puts a null name before any other and treats two null names as
                // equal, so the order stays consistent.
                _listData.Sort((a, b) => string.Compare(a.Name, b.Name));
                if (noneField != null)
                {
                    _listData.Insert(0, noneField);
                }
            }


            var list = new List<ItemList>();
            foreach (var item in _listData)
            {
                var itemList = new ItemList { Name = item.Name, Title = item.Title, Value = item.Value };
                list.Add(itemList);
            }
            listView.ItemsSource = list;
        }

        private async void SaveItemClicked(object item)
        {
            // With no command, nothing happens, not even a pop.
            if (_okCommand != null)
            {
                // The Save toolbar command passes no parameter, so the current selection is used.
                if (item == null) item = listView.SelectedItem;
                DetailsField selField = null;
                if (item is ItemList && _listData != null)
                {
                    var itemList = (ItemList) item;
                    // A row is mapped back to its field by Name when it has one, otherwise by
                    // Value, and the first match wins. If nothing matches, selField stays null and
                    // the command still runs with null after the pop.
                    if (!string.IsNullOrEmpty(itemList.Name))
                    {
                        selField = (from x in _listData
                            where x.Name == itemList.Name
                            select x).FirstOrDefault();
                    }
                    else if (!string.IsNullOrEmpty(itemList.Value))
                    {
                        selField = (from x in _listData
                            where x.Value == itemList.Value
                            select x).FirstOrDefault();
                    }
                }

                if (selField != null && selField.Name == "notes")
                {
                    // Confirm builds a new DetailsField that carries the entered text, pops this
                    // page and then reports the field.
                    var doneCommand = new Command<string>(async value =>
                    {
                        if (value==null)
                        {
                            _isNeedPopPage = true;
                        }
                        else
                        {
                            var detailsField = new DetailsField(selField.Name, selField.Title);
                            detailsField.Value = value;
                            await CurrentApp.PopAsync(true);
                            _okCommand.Execute(detailsField);
                        }
                    });

                    var notesEditPage = new NotesEditPage("", doneCommand);
                    await CurrentApp.PushAsync(notesEditPage, true);
                }
                else
                {
                    await CurrentApp.PopAsync(true);
                    _okCommand.Execute(selField);
                }
            }
        }

        public override void PoppedNavigation(Page prevPage)
        {
            base.PoppedNavigation(prevPage);
            if (_isNeedPopPage)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await CurrentApp.PopAsync(false);

                });
            }
        }

    }
}

/*
 * Runs a Xamarin.Forms page that creates a new contact, or edits an existing one when contact
 * details are passed in. The constructor binds an EditContactViewModel, builds the Save item and
 * wires the buttons. When the view model reports that its field lists have loaded, the page stores
 * them, shows Save, and Populate builds the rows for main fields, phones, emails, addresses and
 * other fields. The current* lists record which field kinds already have a row, and they decide
 * which add buttons and picker choices appear. GetUpdatedContactDetails reads every row back into
 * a fresh ContactDetails, which Save sends to a view model command and Back compares with the
 * original before closing.
 */
using static QuabeRia.Apps.Common.Const;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Data;
using QuabeRia.Apps.Common.Models.Enums;
using QuabeRia.Apps.Common.Pages.Interfaces;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.ViewModel;
using QuabeRia.Apps.Common.Views.Contacts;
using Humanizer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Pages.Contacts
{
    public partial class EditContactPage : EditContactPageXaml, ICustomBackNavigationPage
	{
        /// <summary>
        /// Compared with the lower-cased field name in AddOtherField to choose the View element for
        /// the notes row.
        /// </summary>
        public const string NOTES_FIELD_NAME = "notes";
        /// <summary>
        /// Passed only to the view model when the page is built.
        /// </summary>
        private Folder _folder = null;
        /// <summary>
        /// Contact being edited, or null for a new contact (see IsNewContact); it is also the
        /// baseline that IsEqual compares snapshots against.
        /// </summary>
        private ContactDetails _contactDetails = null;
        /// <summary>
        /// Page the editor was opened from; refreshed after an edit, and its ContactListView is
        /// refreshed after an edit or delete. Null when the create constructor is used.
        /// </summary>
        private ContactDetailsPage _contactDetailsPage= null;
        /// <summary>
        /// List refreshed after a successful create.
        /// </summary>
        private ContactListView _contactListView = null;
        /// <summary>
        /// Created in the constructor but added to ToolbarItems only when the available field lists
        /// arrive, so Save cannot run before the rows exist.
        /// </summary>
        private ToolbarItem _saveItemToolbar;
        /// <summary>
        /// Path of the photo currently shown; empty means none. GetUpdatedContactDetails compares
        /// it with the contact's ContactPhoto to decide whether photo bytes go into the snapshot.
        /// </summary>
        private string _choosedPhotoPath = "";
        /// <summary>
        /// Choices offered when an existing photo is tapped; their Name values are matched in
        /// PhotoTapped.
        /// </summary>
        private List<DisplayAction> _photoActionsList = new List<DisplayAction>();
        /// <summary>
        /// Fields whose rows the user removed, at most one entry per name; the same list instance
        /// is attached as RemovedFields to every snapshot.
        /// </summary>
        public List<DetailsField> _removedFields = new List<DetailsField>();

        /// <summary>
        /// Each available* list holds the field kinds the view model allows for one section and is
        /// replaced when the lists load. Each current* list holds the entries from the matching
        /// available list that already have a row, so its items are the same objects.
        /// </summary>
        private List<DetailsField> availableMainFieldData = new List<DetailsField>();
        private List<DetailsField> availablePhones = new List<DetailsField>();
        private List<DetailsField> currentPhones = new List<DetailsField>();
        private List<DetailsField> availableEmails = new List<DetailsField>();
        private List<DetailsField> currentEmails = new List<DetailsField>();
        private List<DetailsField> availableAddresses = new List<DetailsField>();
        private List<DetailsField> currentAddresses = new List<DetailsField>();
        private List<DetailsField> availableOtherFields = new List<DetailsField>();
        private List<DetailsField> currentOtherFields = new List<DetailsField>();
        /// <summary>
        /// Choices for the fileAsFlag row, also used in Populate to check the contact's stored
        /// value.
        /// </summary>
        private List<DetailsField> availableFileAsList = new List<DetailsField>();

        /// <summary>
        /// A null contact selects create mode throughout: title, delete button, back check, save
        /// command and photo handling.
        /// </summary>
        private bool IsNewContact => _contactDetails == null;

		public EditContactPage(Folder folder, ContactDetails contactDetails, ContactDetailsPage contactDetailsPage, ContactListView contactListView)
		{
			InitializeComponent();
            this._folder = folder;
            this._contactDetails = contactDetails;
            _contactDetailsPage = contactDetailsPage;
            _contactListView = contactListView;

            // The view model receives the folder and the possibly null contact; the field lists it
            // loads drive everything shown below.
            BindingContext = new EditContactViewModel(_folder, _contactDetails);

            if (IsNewContact)
            {
                Title = "New Contact";
            }
            else
            {
                Title = _contactDetails != null ? _contactDetails.DisplayName : "";
            }

            // A contact with HasPicture but an empty ContactPhoto gets the placeholder image, and
            // _choosedPhotoPath takes that empty or null value; GetUpdatedContactDetails later
            // turns null into an empty string.
            if (contactDetails != null && contactDetails.HasPicture)
            {
                _choosedPhotoPath = contactDetails.ContactPhoto;
                contactPhotoImg.Source = !string.IsNullOrEmpty(contactDetails.ContactPhoto) ? contactDetails.ContactPhoto : _Const.PLACEHOLDER_CONTACT_DETAILS_IMAGE;

            }
            else
            {
                contactPhotoImg.Source = _Const.PLACEHOLDER_CONTACT_DETAILS_IMAGE;
            }

            // The load-finished handler fills the rows and shows Save; the update-finished handler
            // reports the result of create, edit or delete.
            ViewModel.ExecuteLoadAvailableListFieldsFinished += ViewModel_ExecuteLoadAvailableListFieldsFinished;
            ViewModel.ContactUpdatedFinisedEvent += ViewModel_ContactUpdatedFinisedEvent;

            NavigationPage.SetBackButtonTitle(this, "Cancel");

            // Save stays off the toolbar until ViewModel_ExecuteLoadAvailableListFieldsFinished
            // adds it.
            _saveItemToolbar = new ToolbarItem()
            {
                Text = "Save",
                Command = new Command(() =>
                {
                    SaveItemClicked();
                })
            };

            contactPhotoImg.GestureRecognizers.Add(new TapGestureRecognizer()
            {
                Command = new Command(PhotoTapped)
            });

            _photoActionsList = new List<DisplayAction>()
            {
                new DisplayAction() { Title = "Choose image", Name = "chooseImage"},
                new DisplayAction() { Title = "Delete image", Name = "deleteImage"}
            };

            // Every add handler does nothing while the view model shows its loading indicator.
            // Phones and other fields open a picker of unused kinds, while emails and addresses
            // skip the picker and take the next unused kind directly.
            addPhoneButton.Tapped += (sender, e) =>
            {
                if (ViewModel.IsLoadingIndicator) return;
                PushSelectItemPage("Add Phone", availablePhones, currentPhones, AddPhone);
            };

            addEmailButton.Tapped += (sender, e) =>
            {
                if (ViewModel.IsLoadingIndicator) return;
                AddEmail(null, true);
            };

            addAddressButton.Tapped += (sender, e) =>
            {
                if (ViewModel.IsLoadingIndicator) return;
                AddAddress(null, true);
            };

            addOtherFieldButton.Tapped += (sender, e) =>
            {
                if (ViewModel.IsLoadingIndicator) return;
                PushSelectItemPage("Add Field", availableOtherFields, currentOtherFields, AddOtherField);
            };

            // Delete is enabled only when the contact carries effective rights that allow
            // deleting; for a new contact the button is also hidden.
            bool deleteBtnEnabled = _contactDetails != null && _contactDetails.ContactEffectiveRights != null
                ? _contactDetails.ContactEffectiveRights.CanDelete : false;

            deleteBtn.SetEnabled(deleteBtnEnabled);
            deleteBtn.IsVisible = !IsNewContact;
            deleteBtn.TopBorderVisible = true;

            // Subscribed once here; DeleteBtn_Tapped checks the loading indicator and asks for
            // confirmation.
            deleteBtn.Tapped += DeleteBtn_Tapped;
        }

        #region delegates

        /// <summary>
        /// Shared signature of AddPhone, AddEmail, AddAddress and AddOtherField, so
        /// PushSelectItemPage can add a row to whichever section it serves.
        /// </summary>
        delegate void AddFieldDelegate(DetailsField detailsField, bool isSetFocus = false);

        #endregion

        /// <summary>
        /// Create-mode constructor: no contact and no details page, only the list to refresh after
        /// a create.
        /// </summary>
        public EditContactPage(Folder folder, ContactListView contactListView)
            : this(folder, null, null, contactListView)
        {

        }

        /// <summary>
        /// A non-empty Response is error text, shown in an alert while the page stays open.
        /// Otherwise the views that show the contact are refreshed for the action named in the
        /// event, and the page is popped on the main thread.
        /// </summary>
        private void ViewModel_ContactUpdatedFinisedEvent(object sender, EventArgs e)
        {
            var dataEvent = e as DataEventArgs;
            string response = dataEvent != null ? dataEvent.Response : null;

            if (!string.IsNullOrEmpty(response))
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    CurrentApp.MainPage.DisplayAlert("Error!", response, "OK");
                });
            }
            else
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    string message = "";
                    bool isAnimated = true;
                    // An ActionName not listed here refreshes nothing but still pops the page.
                    switch (dataEvent.ActionName)
                    {
                        // After an edit both the details page and the list behind it are reloaded.
                        case "edit":
                            message = "Contact was successfully updated!";
                            if (_contactDetailsPage != null)
                            {
                                _contactDetailsPage.RefreshData();
                                if (_contactDetailsPage.ContactListView != null)
                                {
                                    _contactDetailsPage.ContactListView.RefreshData();
                                }
                            }
                            break;

                        case "create":
                            message = "Contact was successfully created!";
                            if (_contactListView != null)
                            {
                                _contactListView.RefreshData();
                            }
                            break;

                        // After a delete the details page is not refreshed, only its list. Two
                        // pages are popped: first one without animation, then a second with
                        // animation.
                        case "delete":
                            message = "Contact was successfully deleted!";
                            isAnimated = false;
                            if (_contactDetailsPage != null && _contactDetailsPage.ContactListView != null)
                            {
                                _contactDetailsPage.ContactListView.RefreshData();
                            }
                            break;
                    }

                    await CurrentApp.PopAsync(isAnimated);
                    if (dataEvent.ActionName == "delete") await CurrentApp.PopAsync(true);
                   
                });
            }
        }

        /// <summary>
        /// Replaces each available list with the view model's list, or with an empty list when that
        /// one is missing, so later loops and counts never see null. When AvailableListFields
        /// itself is null the previous lists stay. The Contains check keeps Save from being added
        /// twice if this event fires again.
        /// </summary>
        private void ViewModel_ExecuteLoadAvailableListFieldsFinished(object sender, EventArgs e)
        {
            if (ViewModel == null) return;
            AvailableListFields availableListFieldsData = ViewModel.AvailableListFields;
            if (availableListFieldsData != null)
            {
                availableMainFieldData = availableListFieldsData.MainFields != null ? availableListFieldsData.MainFields : new List<DetailsField>();
                availablePhones = availableListFieldsData.PhoneFields != null ? availableListFieldsData.PhoneFields : new List<DetailsField>();
                availableEmails = availableListFieldsData.EmailFields != null ? availableListFieldsData.EmailFields : new List<DetailsField>();
                availableAddresses = availableListFieldsData.AddressFields != null ? availableListFieldsData.AddressFields : new List<DetailsField>();
                availableOtherFields = availableListFieldsData.AdditionalFields != null ? availableListFieldsData.AdditionalFields : new List<DetailsField>();
                availableFileAsList = availableListFieldsData.FileAsMappingTypeList != null ? availableListFieldsData.FileAsMappingTypeList : new List<DetailsField>();
            }

            if (_saveItemToolbar != null)
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (!ToolbarItems.Contains(_saveItemToolbar))
                    {
                        ToolbarItems.Add(_saveItemToolbar);
                    }
                });
            }

            // Builds all rows from the lists just stored, so it must follow the assignments above.
            Populate();
        }

        #region ICustomBackNavigationPage

        /// <summary>
        /// Part of ICustomBackNavigationPage; nothing on this page reads it.
        /// </summary>
        public bool IsUpdateActionBar { get; set; }

        /// <summary>
        /// While the view model is busy or processing a command, the page closes without any check.
        /// Otherwise a snapshot of the rows is taken: an existing contact is compared with IsEqual,
        /// and a new one is checked with IsEmpty. Confirmed cancel pops without animation; with no
        /// changes it pops with animation. Declining leaves the page open.
        /// </summary>
        public async void BackButtonClicked()
        {
            if (ViewModel.IsBusy || ViewModel.IsCommandProcessing)
            {
                await CurrentApp.PopAsync(true);
                return;
            }

            var updatedContactDetails = GetUpdatedContactDetails();
            
            if (!IsNewContact)
            {
                bool isEqual = _contactDetails.IsEqual(updatedContactDetails);
                if (!isEqual)
                {
                    if (await CurrentApp.MainPage.DisplayAlert("Edit Contact", "Are you sure you want to cancel changes?", "Yes", "No"))
                    {
                        await CurrentApp.PopAsync(false);
                    }
                }
                else
                {
                    await CurrentApp.PopAsync(true);
                }
            }
            else
            {
                if (!updatedContactDetails.IsEmpty())
                {
                    if (await CurrentApp.MainPage.DisplayAlert("New Contact", "Are you sure you want to cancel changes?", "Yes", "No"))
                    {
                        await CurrentApp.PopAsync(false);
                    }
                }
                else
                {
                    await CurrentApp.PopAsync(true);
                }
            }
        }

        #endregion

        /// <summary>
        /// Opens SelectItemPage with the available kinds that have no row yet. Example: available
        /// phones home, work and mobile with a home row present lists work and mobile. A pick is
        /// mapped back by Name to the available entry and added with focus.
        /// </summary>
        async void PushSelectItemPage(string titlePage, List<DetailsField> availableFields, List<DetailsField> currentFields, AddFieldDelegate addField)
        {
            Command<DetailsField> selectItemCommand = new Command<DetailsField>((DetailsField selField) =>
            {
                DetailsField selectedFieldData = null;

                if (selField != null)
                {
                    DetailsField availableField = availableFields.Where(x => x.Name == selField.Name).FirstOrDefault();
                    if (availableField != null)
                    {
                        // A fresh DetailsField carries the picked name plus any value the picker
                        // set, so the row gets its title from the available entry through
                        // GetAvailableFieldData.
                        selectedFieldData = new DetailsField(availableField.Name);
                        if (selField.Value != null) selectedFieldData.Value = selField.Value;
                        addField(selectedFieldData, true);
                    }
                }
            });

            List<DetailsField> listData = new List<DetailsField>();
            foreach (DetailsField fieldData in availableFields)
            {
                // List.Contains finds entries by equality, and the current lists hold the same
                // objects taken from availableFields, so used kinds are filtered out.
                if (!currentFields.Contains(fieldData))
                {
                    listData.Add(fieldData);
                }
            }

            SelectItemPage selectItemPage = new SelectItemPage(titlePage, listData, selectItemCommand, false, true);
            await CurrentApp.PushAsync(selectItemPage, true);
        }

        /// <summary>
        /// Does nothing while loading. With a photo present it offers choose or delete; without one
        /// it goes straight to the image chooser.
        /// </summary>
        void PhotoTapped()
        {
            if (ViewModel.IsLoadingIndicator) return;

            if (!string.IsNullOrWhiteSpace(_choosedPhotoPath))
            {
                DisplayAlertsCtrl.Show(this, _photoActionsList, action =>
                {
                    if (action != null)
                    {
                        switch (action.Name)
                        {
                            case "chooseImage":
                                ChooseImage();
                                break;

                            case "deleteImage":
                                // Only the local path and preview change here;
                                // GetUpdatedContactDetails then sends an empty PhotoChange for an
                                // existing contact.
                                _choosedPhotoPath = "";
                                contactPhotoImg.Source = _Const.PLACEHOLDER_CONTACT_DETAILS_IMAGE;
                                break;
                        }
                    }

                }, null);
            }
            else
            {
                ChooseImage();
            }
        }

        /// <summary>
        /// For each main field kind, in the view model's order, adds a title label to labelDataArea
        /// and an edit view to ctrlDataArea, so the two stacks line up row by row. A new contact
        /// gets empty values. For an existing contact, rows are then added from its sections,
        /// without focus.
        /// </summary>
        void Populate()
        {
            foreach (DetailsField availableField in availableMainFieldData)
            {
                string fieldValue = "";
                if (_contactDetails != null)
                {
                    switch (availableField.Name)
                    {
                        // Uses FirstName when it is not blank; otherwise the first word of
                        // DisplayName. Example: "Ann Lee Smith" gives "Ann", and a one-word "Ann"
                        // gives "Ann".
                        case "firstName":
                            string firstName = "";
                            if (!string.IsNullOrWhiteSpace(_contactDetails.FirstName))
                            {
                                firstName = _contactDetails.FirstName;
                            }
                            else if (!string.IsNullOrWhiteSpace(_contactDetails.DisplayName))
                            {
                                // Trim(' ') strips only spaces, so IndexOf(" ") > 0 means an inner
                                // space. A leading space cannot give index 0 after trimming.
                                string fullDisplayName = _contactDetails.DisplayName.Trim(' ');
                                int ixDelim = fullDisplayName.IndexOf(" ");
                                if (ixDelim > 0)
                                {
                                    firstName = fullDisplayName.Substring(0, ixDelim);
                                }
                                else
                                {
                                    firstName = fullDisplayName;
                                }
                            }
                            fieldValue = firstName;
                            break;

                        // When LastName is blank, takes everything after the first space of
                        // DisplayName. Example: "Ann Lee Smith" gives "Lee Smith", and a one-word
                        // name gives an empty last name, so the whole name lands in the first
                        // name.
                        case "lastName":
                            string lastName = "";
                            if (string.IsNullOrWhiteSpace(_contactDetails.LastName)
                                && !string.IsNullOrWhiteSpace(_contactDetails.DisplayName))
                            {
                                string fullDisplayName = _contactDetails.DisplayName.Trim(' ');
                                int ixDelim = fullDisplayName.IndexOf(" ");
                                if (ixDelim > 0)
                                {
                                    lastName = fullDisplayName.Substring(ixDelim + 1, fullDisplayName.Length - (ixDelim + 1));
                                }
                            }
                            else if (!string.IsNullOrWhiteSpace(_contactDetails.LastName))
                            {
                                lastName = _contactDetails.LastName;
                            }
                            fieldValue = lastName;
                            break;

                        case "company":
                            fieldValue = _contactDetails.Company;
                            break;

                        case "jobTitle":
                            fieldValue = _contactDetails.JobTitle;
                            break;

                        case "department":
                            fieldValue = _contactDetails.Department;
                            break;

                        // The stored flag is shown only when it matches one of the FileAs choices
                        // other than "None"; otherwise the row starts empty.
                        case "fileAsFlag":
                            if (availableFileAsList != null)
                            {
                                DetailsField availableFileAsField = availableFileAsList.Where(i => i.Name == _contactDetails.FileAsFlag
                                    && i.Name != "None").FirstOrDefault(); 
                                if (availableFileAsField != null)
                                {
                                    fieldValue = _contactDetails.FileAsFlag;
                                }
                            }
                            break;
                    }
                }
                labelDataArea.Children.Add(new ContentView() { HeightRequest = _Const.EDIT_CONTACT_FIELD_NAME_HEIGHT, Content = new Label() { Text = availableField.Title, TextColor = _Const.EDIT_CONTACT_DATAFIELD_TITLE_TEXT_COLOR, FontSize = _Const.APP_BIG_FONT_SIZE, VerticalOptions = LayoutOptions.CenterAndExpand, HorizontalOptions = LayoutOptions.FillAndExpand } });
                // Every row receives the FileAs list, but only the fileAsFlag row is selectable.
                // GetUpdatedContactDetails later reads these views back by NameField.
                ctrlDataArea.Children.Add(new EditContactDataFieldView() { NameField = availableField.Name, ValueField = fieldValue, IsSelectable = availableField.Name == "fileAsFlag",
                    AvailableFields = availableFileAsList });
            }

            // Phones, emails and other fields with an empty value get no row; addresses are added
            // whatever their value. Each Add* call also drops a field whose name already has a row
            // or is not an available kind.
            if (_contactDetails != null)
            {
                // Only the first section of each type is read.
                DetailsSection sectionPhones = _contactDetails.Sections.Where(x => x.Type == SectionType.Phones).FirstOrDefault();
                if (sectionPhones != null)
                {
                    if (sectionPhones.Fields != null)
                    {
                        foreach (DetailsField field in sectionPhones.Fields)
                        {
                            if (!string.IsNullOrEmpty(field.Value))
                            {
                                AddPhone(field, false);
                            }
                        }
                    }
                }

                DetailsSection sectionEmails = _contactDetails.Sections.Where(x => x.Type == SectionType.Emails).FirstOrDefault();
                if (sectionEmails != null)
                {
                    if (sectionEmails.Fields != null)
                    {
                        foreach (DetailsField field in sectionEmails.Fields)
                        {
                            if (!string.IsNullOrEmpty(field.Value))
                            {
                                AddEmail(field, false);
                            }
                        }
                    }
                }

                DetailsSection sectionAddresses = _contactDetails.Sections.Where(x => x.Type == SectionType.Addresses).FirstOrDefault();
                if (sectionAddresses != null)
                {
                    if (sectionAddresses.Fields != null)
                    {
                        foreach (DetailsField field in sectionAddresses.Fields)
                        {
                            AddAddress(field, false);
                        }
                    }
                }

                // Sections of type Undefined hold the other fields edited in otherFieldsList.
                DetailsSection sectionOther = _contactDetails.Sections.Where(x => x.Type == SectionType.Undefined).FirstOrDefault();
                if (sectionOther != null)
                {
                    if (sectionOther.Fields != null)
                    {
                        foreach (DetailsField field in sectionOther.Fields)
                        {
                            if (!string.IsNullOrEmpty(field.Value))
                            {
                                AddOtherField(field, false);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// On iOS the picker reports the path through a callback. The current path is passed in
        /// only for an existing contact whose shown photo differs from the saved one, otherwise an
        /// empty string. On Android the result is awaited, the file name comes from UtilsCommon
        /// plus "_new" or a fixed name for a new contact, and an empty result keeps the current
        /// photo. Other platforms do nothing.
        /// </summary>
        async void ChooseImage()
        {
            if (Device.RuntimePlatform == Device.iOS)
            {
                string prevChoosedPhoto = _contactDetails != null && _contactDetails.ContactPhoto != _choosedPhotoPath
                    ? _choosedPhotoPath : "";

                App.CurrentApp.PicturePickerService.ChooseImage(prevChoosedPhoto, (pathPhoto) =>
                {
                    _choosedPhotoPath = pathPhoto;
                    contactPhotoImg.Source = pathPhoto;
                });
            }
            else if (Device.RuntimePlatform == Device.Android)
            {
                string newFileName = "";
                if (_contactDetails != null)
                {
                    newFileName = UtilsCommon.DefineContactFileName(_contactDetails) + "_new";
                }
                else
                {
                    newFileName = "newContactPhoto.png";
                }
                string pathPhoto = await App.CurrentApp.PicturePickerService.ChooseImage(newFileName);
                if (!string.IsNullOrEmpty(pathPhoto))
                {
                    _choosedPhotoPath = pathPhoto;
                    contactPhotoImg.Source = pathPhoto;
                }
            }
        }

        /// <summary>
        /// Builds a new ContactDetails only from the rows on screen, leaving _contactDetails
        /// untouched, so IsEqual can compare the two. A section is added only when it has rows.
        /// </summary>
        ContactDetails GetUpdatedContactDetails()
        {
            var updatedContactDetails = new ContactDetails();
            updatedContactDetails.Sections = new List<DetailsSection>();

            // Main rows are matched by NameField; any other name is ignored.
            foreach (View child in ctrlDataArea.Children)
            {
                var mainFieldCtrlView = child as EditContactDataFieldView;
                if (mainFieldCtrlView != null)
                {
                    switch (mainFieldCtrlView.NameField)
                    {
                        case "firstName":
                            updatedContactDetails.FirstName = mainFieldCtrlView.ValueField;
                            break;

                        case "lastName":
                            updatedContactDetails.LastName = mainFieldCtrlView.ValueField;
                            break;

                        case "company":
                            updatedContactDetails.Company = mainFieldCtrlView.ValueField;
                            break;

                        case "jobTitle":
                            updatedContactDetails.JobTitle = mainFieldCtrlView.ValueField;
                            break;

                        case "department":
                            updatedContactDetails.Department = mainFieldCtrlView.ValueField;
                            break;

                        case "fileAsFlag":
                            updatedContactDetails.FileAsFlag = mainFieldCtrlView.ValueField;
                            break;
                    }
                }
            }

            List<DetailsField> phones = new List<DetailsField>();
            foreach (View child in phonesList.Children)
            {
                var phoneCtrlView = child as DetailsFieldEditView;
                if (phoneCtrlView != null)
                {
                    // The field name is passed as both the first and second constructor argument,
                    // next to the typed value.
                    phones.Add(new DetailsField(phoneCtrlView.NameField, phoneCtrlView.NameField, phoneCtrlView.ValueField));
                }
            }
            if (phones.Count > 0)
            {
                updatedContactDetails.Sections.Add(new DetailsSection() { Type = SectionType.Phones, Fields = phones });
            }

            List<DetailsField> emails = new List<DetailsField>();
            foreach (View child in emailsList.Children)
            {
                var emailCtrlView = child as DetailsFieldEditView;
                if (emailCtrlView != null)
                {
                    emails.Add(new DetailsField(emailCtrlView.NameField, emailCtrlView.NameField, emailCtrlView.ValueField));
                }
            }
            if (emails.Count > 0)
            {
                updatedContactDetails.Sections.Add(new DetailsSection() { Type = SectionType.Emails, Fields = emails });
            }

            List<DetailsField> addresses = new List<DetailsField>();
            foreach (View child in addressList.Children)
            {
                var addressCtrlView = child as DetailsAddressFieldEditView;
                if (addressCtrlView != null)
                {
                    // Address rows carry a structured AddressData built from the view's five parts
                    // instead of a single value.
                    addresses.Add(new DetailsField(addressCtrlView.NameField, new AddressData
                    {
                        Street = addressCtrlView.StreetField,
                        City = addressCtrlView.CityField,
                        State = addressCtrlView.StateField,
                        Code = addressCtrlView.ZipField,
                        Country = addressCtrlView.CountryField
                    })
                    );
                }
            }
            if (addresses.Count > 0)
            {
                updatedContactDetails.Sections.Add(new DetailsSection() { Type = SectionType.Addresses, Fields = addresses });
            }

            List<DetailsField> otherFields = new List<DetailsField>();
            foreach (View child in otherFieldsList.Children)
            {
                var otherCtrlView = child as DetailsFieldEditView;
                if (otherCtrlView != null)
                {
                    string valueField = otherCtrlView.ValueField;
                    // A category value has every line break turned into CRLF without doubling any.
                    // Example: "a\r\nb\nc" becomes "a\nb\nc" and then "a\r\nb\r\nc".
                    if (otherCtrlView.NameField != null && otherCtrlView.NameField.ToLower() == "category")
                    {
                        if (!string.IsNullOrWhiteSpace(valueField))
                        {
                            valueField = valueField.Replace("\r\n", "\n").Replace("\n", "\r\n");
                        }
                    }
                    otherFields.Add(new DetailsField(otherCtrlView.NameField, otherCtrlView.NameField, valueField));
                }
            }
            if (otherFields.Count > 0)
            {
                updatedContactDetails.Sections.Add(new DetailsSection() { Type = SectionType.Undefined, Fields = otherFields });
            }

            // Normalizes null to empty, also in the field, so the comparison and IsNullOrEmpty
            // below agree.
            _choosedPhotoPath = _choosedPhotoPath != null ? _choosedPhotoPath : "";
            // A new contact with a path sends the file's bytes. An existing contact whose path
            // changed sends the new bytes, or an empty array when the path was cleared. An
            // unchanged path leaves PhotoChange unset. Bytes are not set when ReadFile returns
            // null.
            if (IsNewContact || (_contactDetails != null && _choosedPhotoPath != _contactDetails.ContactPhoto))
            {
                if (!string.IsNullOrEmpty(_choosedPhotoPath))
                {
                    byte[] fileData = CurrentApp.FileStorageService.ReadFile(_choosedPhotoPath);
                    if (fileData != null)
                    {
                        updatedContactDetails.PhotoChange = fileData;
                    }
                }
                else if (!IsNewContact)
                {
                    updatedContactDetails.PhotoChange = new byte[0];
                }
            }

            // The page's own list instance is assigned, so every snapshot sees later removals too.
            updatedContactDetails.RemovedFields = _removedFields;

            return updatedContactDetails;
        }

        /// <summary>
        /// A new contact is always sent to CreateContactCommand. An existing one goes to
        /// EditContactCommand only when IsEqual reports a difference; otherwise an information
        /// alert is shown. The outcome arrives later through ViewModel_ContactUpdatedFinisedEvent.
        /// </summary>
        void SaveItemClicked()
        {
            if (ViewModel != null)
            {
                if (IsNewContact)
                {
                    var newContactDetails = GetUpdatedContactDetails();
                    ViewModel.CreateContactCommand.Execute(newContactDetails);
                }
                else
                {
                    if (_contactDetails != null)
                    {
                        var updatedContactDetails = GetUpdatedContactDetails();
                        bool isEqual = _contactDetails.IsEqual(updatedContactDetails);
                        if (!isEqual)
                        {
                            ViewModel.EditContactCommand.Execute(updatedContactDetails);
                        }
                        else
                        {
                            CurrentApp.MainPage.DisplayAlert("Information!", "There is no changes", "OK");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Ignored while loading. After confirmation DeleteContactCommand runs with no parameter,
        /// and the completion event closes the pages.
        /// </summary>
        private async void DeleteBtn_Tapped(object sender, EventArgs e)
        {
            if (ViewModel.IsLoadingIndicator) return;
            if (await CurrentApp.MainPage.DisplayAlert("Delete Contact", "Are you sure  you want to delete this contact?", "Yes", "No"))
            {
                if (ViewModel != null)
                {
                    ViewModel.DeleteContactCommand.Execute(null);
                }
            }
        }

        /// <summary>
        /// With a field given, returns the available entry of that name only if no row of that name
        /// exists yet; with null, returns the first available entry that has no row. Example:
        /// available home, work and mobile with current home gives work for null, and null for a
        /// second home. Null means no row should be added.
        /// </summary>
        DetailsField GetAvailableFieldData(DetailsField detailsField, List<DetailsField> currentFields, List<DetailsField> availableFields)
        {
            DetailsField availableField = null;

            if (detailsField != null)
            {
                var currentField = currentFields.Where(x => x.Name == detailsField.Name).FirstOrDefault();
                if (currentField == null)
                {
                    availableField = availableFields.Where(x => x.Name == detailsField.Name).FirstOrDefault();
                }
            }
            else
            {
                foreach (var field in availableFields)
                {
                    var currentField = currentFields.Where(x => x.Name == field.Name).FirstOrDefault();
                    if (currentField == null)
                    {
                        availableField = field;
                        break;
                    }
                }
            }

            return availableField;
        }

        /// <summary>
        /// Records a removed field once per name; a repeat of a name already recorded is ignored.
        /// </summary>
        void RemoveDetailsField(DetailsField detailsField)
        {
            if (detailsField == null || _removedFields == null) return;
            var removedField = _removedFields.Where(i => i.Name == detailsField.Name).FirstOrDefault();
            if (removedField == null)
            {
                _removedFields.Add(detailsField);
            }
        }

        /// <summary>
        /// Adds an entry row with a telephone keyboard, named and titled from the available entry,
        /// with its value taken from the passed field. The kind is recorded in currentPhones, and
        /// the add button hides once every available kind is used. Example: three available and
        /// three current hides it.
        /// </summary>
        void AddPhone(DetailsField detailsField, bool isSetFocus = false)
        {
            DetailsField availableFieldData = GetAvailableFieldData(detailsField, currentPhones, availablePhones);

            if (availableFieldData != null)
            {
                DetailsFieldEditView phoneFieldView = new DetailsFieldEditView(DetailsFieldElem.Entry);
                phoneFieldView.NameField = availableFieldData.Name;
                phoneFieldView.Keyboard = Keyboard.Telephone;
                phoneFieldView.RemoveClicked += PhoneFieldView_RemoveClicked;
                phoneFieldView.TitleField = availableFieldData.Title;
                if (detailsField != null) phoneFieldView.ValueField = detailsField.Value;

                phonesList.Children.Add(phoneFieldView);

                if (isSetFocus) phoneFieldView.SetFocus();

                currentPhones.Add(availableFieldData);
            }

            addPhoneButton.IsVisible = currentPhones.Count() < availablePhones.Count();
        }

        /// <summary>
        /// The row raising RemoveClicked is the sender, so the cast recovers the view to remove.
        /// </summary>
        private void PhoneFieldView_RemoveClicked(object sender, EventArgs e)
        {
            DetailsFieldEditView phoneFieldView = sender as DetailsFieldEditView;
            if (phoneFieldView != null)
            {
                RemovePhone(phoneFieldView);
            }
        }

        /// <summary>
        /// Finds the current entry whose Title matches the row, then drops it, unsubscribes,
        /// removes the row and records the removal. The add button is shown again because one kind
        /// is free again.
        /// </summary>
        void RemovePhone(DetailsFieldEditView phoneFieldView)
        {
            if (phoneFieldView == null) return;
            var curPhone = currentPhones.Where(x => x.Title == phoneFieldView.TitleField).FirstOrDefault();
            if (curPhone != null)
            {
                currentPhones.Remove(curPhone);
                phoneFieldView.RemoveClicked -= PhoneFieldView_RemoveClicked;
                phonesList.Children.Remove(phoneFieldView);
                RemoveDetailsField(curPhone);
            }
            addPhoneButton.IsVisible = true;
        }

        /// <summary>
        /// Same pattern as AddPhone for emails, with an email keyboard; the email add button passes
        /// null, so the next unused kind is taken.
        /// </summary>
        void AddEmail(DetailsField detailsField, bool isSetFocus = false)
        {
            DetailsField availableFieldData = GetAvailableFieldData(detailsField, currentEmails, availableEmails);

            if (availableFieldData != null)
            {
                DetailsFieldEditView emailFieldView = new DetailsFieldEditView(DetailsFieldElem.Entry);
                emailFieldView.NameField = availableFieldData.Name;
                emailFieldView.Keyboard = Keyboard.Email;
                emailFieldView.RemoveClicked += EmailFieldView_RemoveClicked;
                emailFieldView.TitleField = availableFieldData.Title;
                if (detailsField != null) emailFieldView.ValueField = detailsField.Value;

                emailsList.Children.Add(emailFieldView);

                if (isSetFocus) emailFieldView.SetFocus();

                currentEmails.Add(availableFieldData);
            }

            addEmailButton.IsVisible = currentEmails.Count() < availableEmails.Count();
        }

        private void EmailFieldView_RemoveClicked(object sender, EventArgs e)
        {
            DetailsFieldEditView emailFieldView = sender as DetailsFieldEditView;
            if (emailFieldView != null)
            {
                RemoveEmail(emailFieldView);
            }
        }

        /// <summary>
        /// Mirrors RemovePhone for email rows, matching by Title.
        /// </summary>
        void RemoveEmail(DetailsFieldEditView emailFieldView)
        {
            if (emailFieldView == null) return;
            var curFieldData = currentEmails.Where(x => x.Title == emailFieldView.TitleField).FirstOrDefault();
            if (curFieldData != null)
            {
                currentEmails.Remove(curFieldData);
                emailFieldView.RemoveClicked -= EmailFieldView_RemoveClicked;
                emailsList.Children.Remove(emailFieldView);
                RemoveDetailsField(curFieldData);
            }
            addEmailButton.IsVisible = true;
        }

        /// <summary>
        /// Same pattern for addresses, using the address view with a top margin. A structured
        /// address is copied only when the field carries one.
        /// </summary>
        void AddAddress(DetailsField detailsField, bool isSetFocus = false)
        {
            DetailsField availableFieldData = GetAvailableFieldData(detailsField, currentAddresses, availableAddresses);

            if (availableFieldData != null)
            {
                DetailsAddressFieldEditView addressFieldView = new DetailsAddressFieldEditView();
                addressFieldView.NameField = availableFieldData.Name;
                addressFieldView.Margin = _Const.EDIT_CONTACT_SECTION_MARGIN_TOP;
                addressFieldView.RemoveClicked += AddressFieldView_RemoveClicked;
                addressFieldView.TitleField = availableFieldData.Title;
                if (detailsField != null && detailsField.ValueAddress != null) addressFieldView.ValueAddress = detailsField.ValueAddress;

                addressList.Children.Add(addressFieldView);

                if (isSetFocus) addressFieldView.SetFocus();

                currentAddresses.Add(availableFieldData);
            }

            addAddressButton.IsVisible = currentAddresses.Count() < availableAddresses.Count();
        }

        private void AddressFieldView_RemoveClicked(object sender, EventArgs e)
        {
            DetailsAddressFieldEditView addressFieldView = sender as DetailsAddressFieldEditView;
            if (addressFieldView != null)
            {
                RemoveAddress(addressFieldView);
            }
        }

        /// <summary>
        /// Mirrors RemovePhone for address rows.
        /// </summary>
        void RemoveAddress(DetailsAddressFieldEditView addressFieldView)
        {
            if (addressFieldView == null) return;
            var curFieldData = currentAddresses.Where(x => x.Title == addressFieldView.TitleField).FirstOrDefault();
            if (curFieldData != null)
            {
                currentAddresses.Remove(curFieldData);
                addressFieldView.RemoveClicked -= AddressFieldView_RemoveClicked;
                addressList.Children.Remove(addressFieldView);
                RemoveDetailsField(curFieldData);
            }
            addAddressButton.IsVisible = true;
        }

        /// <summary>
        /// Same pattern for other fields, but the element kind depends on the lower-cased name:
        /// birthday and anniversary use Date, category uses Editor, notes uses View, and the rest
        /// use Entry.
        /// </summary>
        async void AddOtherField(DetailsField detailsField, bool isSetFocus = false)
        {
            DetailsField fieldDataAvailable = GetAvailableFieldData(detailsField, currentOtherFields, availableOtherFields);

            if (fieldDataAvailable != null)
            {
                DetailsFieldElem detailsFieldElem = DetailsFieldElem.Entry;
                if (fieldDataAvailable.Name.ToLower() == "birthday" || fieldDataAvailable.Name.ToLower() == "anniversary")
                    detailsFieldElem = DetailsFieldElem.Date;
                else if (fieldDataAvailable.Name.ToLower() == "category") detailsFieldElem = DetailsFieldElem.Editor;
                else if (fieldDataAvailable.Name.ToLower() == NOTES_FIELD_NAME) detailsFieldElem = DetailsFieldElem.View;

                DetailsFieldEditView otherFieldView = new DetailsFieldEditView(detailsFieldElem);
                otherFieldView.NameField = fieldDataAvailable.Name;
                otherFieldView.RemoveClicked += OtherFieldView_RemoveClicked;
                otherFieldView.TitleField = fieldDataAvailable.Title;
                if (detailsField != null) otherFieldView.ValueField = detailsField.Value;

                otherFieldsList.Children.Add(otherFieldView);

                if (isSetFocus) otherFieldView.SetFocus();

                currentOtherFields.Add(fieldDataAvailable);


                // On iOS, after a focused add, waits one second on the main thread and then
                // scrolls the panel down by 50. Any exception from the scroll is swallowed.
                if (isSetFocus && Device.RuntimePlatform == Device.iOS)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await Task.Delay(1000);
                        try
                        {
                            await listScrollPanel.ScrollToAsync(listScrollPanel.ScrollX, listScrollPanel.ScrollY + 50, true);
                        }
                        catch {}
                    });
                }
            }

            addOtherFieldButton.IsVisible = currentOtherFields.Count() < availableOtherFields.Count();
        }

        private void OtherFieldView_RemoveClicked(object sender, EventArgs e)
        {
            DetailsFieldEditView otherFieldView = sender as DetailsFieldEditView;
            if (otherFieldView != null)
            {
                RemoveOtherField(otherFieldView);
            }
        }

        /// <summary>
        /// Mirrors RemovePhone for other-field rows, matching by Title.
        /// </summary>
        void RemoveOtherField(DetailsFieldEditView otherFieldView)
        {
            if (otherFieldView == null) return;
            var fieldDatacurrent = currentOtherFields.Where(x => x.Title == otherFieldView.TitleField).FirstOrDefault();
            if (fieldDatacurrent != null)
            {
                currentOtherFields.Remove(fieldDatacurrent);
                otherFieldView.RemoveClicked -= OtherFieldView_RemoveClicked;
                otherFieldsList.Children.Remove(otherFieldView);
                RemoveDetailsField(fieldDatacurrent);
            }
            addOtherFieldButton.IsVisible = true;
        }
    }
}

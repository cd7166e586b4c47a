/*
 * Builds the contact details screen from a ContactDetailsViewModel, filling phone, email, address
 * and other sections with DetailsFieldView rows and hiding each section's border when it ends up
 * empty. The binding context may arrive wrapped in another BindableObject, in which case the
 * handler unwraps it and reassigns the context, re-entering itself. Phone, email and address rows
 * share ActionCommand, whose handler cancels any pending "LoadDetailsCommand" request and then
 * dials, opens a mail link or opens a maps query. Delete asks for confirmation on the main page
 * before running the view model's delete command.
 */
using System;
using System.Linq;
using QuabeRia.Apps.Common.ViewModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Pages.Contacts;
using QuabeRia.Apps.Common.Utils;
using Xamarin.Essentials;
using Device = Xamarin.Forms.Device;

namespace QuabeRia.Apps.Common.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ContactDetailsView : ContentView
    {
        /// <summary>
        /// Created on first access by ActionCommand, so every row built in PopulateElements shares
        /// one instance.
        /// </summary>
        private Command<object[]> _ActionCommand;

        /// <summary>
        /// Assigned only when the context is the view model itself; if the context later becomes
        /// something else, the previous view model stays here and is populated again.
        /// </summary>
        private ContactDetailsViewModel ViewModel;

        public ContactDetailsView()
        {
            InitializeComponent();
            this.BindingContextChanged += ContactDetailsView_BindingContextChanged;
        }

        private void ContactDetailsView_BindingContextChanged(object sender, EventArgs e)
        {
            // Wrapper case: reassigning the context below raises this event again, and the nested
            // call takes the second branch, setting ViewModel and populating; the outer call then
            // reaches the check below and populates a second time, which is harmless because
            // PopulateElements clears every area first.
            if (this.BindingContext is BindableObject && ((BindableObject)this.BindingContext).BindingContext is ContactDetailsViewModel)
            {
                BindableObject wrapper = (BindableObject)this.BindingContext;
                this.BindingContext = wrapper.BindingContext;
            }
            else if(this.BindingContext is ContactDetailsViewModel)
            {
                this.ViewModel = (ContactDetailsViewModel)this.BindingContext;
            }

            if (this.ViewModel != null)
            {
                this.PopulateElements();
            }
        }

        public Command<object[]> ActionCommand
        {
            get
            {
                return this._ActionCommand ?? (this._ActionCommand = new Command<object[]>(ExecuteActionCommand));
            }
        }

        void ExecuteActionCommand(object[] paramsData)
        {
            // Expects an array of at least two items: the DetailsField, then the SectionType;
            // anything shorter is ignored.
            if (this.ViewModel != null && paramsData != null && paramsData.Length >= 2)
            {
                try
                {
                    DetailsField dataObj = paramsData[0] as DetailsField;
                    // If the second element is null or an unrelated type, this unboxing cast
                    // throws and the catch below logs it.
                    SectionType type = (Models.SectionType)paramsData[1];
                    if (dataObj == null)
                        return;
                    // Any outstanding request registered under this name is cancelled before the
                    // action starts.
                    CommandRequest request = this.ViewModel.GetCommandRequest("LoadDetailsCommand");
                    if (request != null)
                    {
                        this.ViewModel.CancelCommandRequest(request, true);
                    }
                    // Undefined and any other section types fall through with no action.
                    switch (type)
                    {
                        case Models.SectionType.Phones:
                            this.ViewModel.PhoneCallCommand.Execute(dataObj.Value);
                            break;
                        case Models.SectionType.Emails:
                            // The value is appended to the mailto link without encoding.
                            Device.OpenUri(new Uri("mailto:" + dataObj.Value));
                            break;
                        case Models.SectionType.Addresses:
                            if (dataObj.ValueAddress != null)
                            {
                                // The address text is URL-encoded for the query, so spaces become
                                // '+', e.g. "1 Main St" becomes "1+Main+St".
                                string strAddress = dataObj.ValueAddress.ToString();
                                if (Device.RuntimePlatform == "iOS")
                                {
                                    Uri addressUrl = new Uri($"http://maps.apple.com/?q={System.Net.WebUtility.UrlEncode(strAddress)}");
                                    Device.OpenUri(addressUrl);
                                }
                                else if (Device.RuntimePlatform == "Android")
                                {
                                    Device.OpenUri(new Uri($"geo:0,0?q={System.Net.WebUtility.UrlEncode(strAddress)}"));
                                }
                            }
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Log.Error(ex, false);
                }
            }
        }

        void PopulateElements()
        {
            // An early return here leaves rows from the previous contact in place.
            if (this.ViewModel == null || this.ViewModel.ContactDetails == null)
                return;
            try
            {
                ContactDetails details = this.ViewModel.ContactDetails;

                // Clearing all four areas first keeps a repeated population from duplicating rows.
                this.phonesSectionArea.Children.Clear();
                this.emailSectionArea.Children.Clear();
                this.addressesSectionArea.Children.Clear();
                this.undefinedSectionArea.Children.Clear();

                // Only the first section of each type is shown; a null Sections collection throws
                // and is logged below.
                DetailsSection phonesSection = details.Sections.Where(x => x.Type == SectionType.Phones).FirstOrDefault();
                if (phonesSection != null)
                {
                    if (phonesSection.Fields != null)
                    {
                        foreach (var item in phonesSection.Fields)
                        {
                            // Fields with an empty value get no row.
                            if (!string.IsNullOrEmpty(item.Value))
                            {
                                DetailsFieldView newView = new DetailsFieldView(item, phonesSection.Type, this.ActionCommand);
                                newView.TitleField = !string.IsNullOrWhiteSpace(item.Title) ? item.Title : item.Name;
                                newView.ValueField = item.Value;
                                this.phonesSectionArea.Children.Add(newView);
                            }
                        }
                    }
                }
                // The border shows only when at least one phone row was added.
                this.phonesBorder.IsVisible = phonesSection != null && this.phonesSectionArea.Children.Count > 0;

                DetailsSection emailsSection = details.Sections.Where(x => x.Type == SectionType.Emails).FirstOrDefault();
                if (emailsSection != null)
                {
                    if (emailsSection.Fields != null)
                    {
                        foreach (var item in emailsSection.Fields)
                        {
                            if (!string.IsNullOrEmpty(item.Value))
                            {
                                DetailsFieldView newView = new DetailsFieldView(item, emailsSection.Type, this.ActionCommand);
                                newView.TitleField = !string.IsNullOrWhiteSpace(item.Title) ? item.Title : item.Name;
                                newView.ValueField = item.Value;
                                this.emailSectionArea.Children.Add(newView);
                            }
                        }
                    }
                }
                this.emailsBorder.IsVisible = emailsSection != null && this.emailSectionArea.Children.Count > 0;


                DetailsSection addressesSection = details.Sections.Where(x => x.Type == SectionType.Addresses).FirstOrDefault();
                if (addressesSection != null)
                {
                    if (addressesSection.Fields != null)
                    {
                        foreach (var item in addressesSection.Fields)
                        {
                            // Addresses are not filtered: a row is added for every field, and one
                            // with no ValueAddress simply has no value text.
                            DetailsFieldView newView = new DetailsFieldView(item, addressesSection.Type, this.ActionCommand);
                            newView.TitleField = !string.IsNullOrWhiteSpace(item.Title) ? item.Title : item.Name;
                            if (item.ValueAddress != null)
                            {
                                newView.ValueField = item.ValueAddress.ToString();
                            }
                            this.addressesSectionArea.Children.Add(newView);
                        }
                    }
                }
                // Unlike the other sections, visibility here follows the field count rather than
                // the rows added, which comes to the same result because every field gets a row.
                this.addressesBorder.IsVisible = addressesSection != null && addressesSection.Fields != null && addressesSection.Fields.Count > 0;


                DetailsSection undefinedSection = details.Sections.Where(x => x.Type == SectionType.Undefined).FirstOrDefault();
                if (undefinedSection != null)
                {
                    if (undefinedSection.Fields != null)
                    {
                        foreach (var item in undefinedSection.Fields)
                        {
                            if (!string.IsNullOrEmpty(item.Value))
                            {
                                // A null command makes these rows inert; ExecuteActionCommand has
                                // no case for this type anyway.
                                DetailsFieldView newView = new DetailsFieldView(item, undefinedSection.Type, null);
                                newView.TitleField = !string.IsNullOrWhiteSpace(item.Title) ? item.Title : item.Name;
                                newView.ValueField = item.Value;
                                this.undefinedSectionArea.Children.Add(newView);
                            }
                        }
                    }
                }
                this.undefinedBorder.IsVisible = undefinedSection != null && this.undefinedSectionArea.Children.Count > 0;

                // Missing rights mean the delete button is disabled.
                bool canDelete = this.ViewModel.ContactDetails != null && this.ViewModel.ContactDetails.ContactEffectiveRights != null &&
                                 this.ViewModel.ContactDetails.ContactEffectiveRights.CanDelete;
                this.deleteBtn.SetEnabled(canDelete);
                // Detaching first keeps one handler no matter how many times the view is
                // populated.
                this.deleteBtn.Tapped -= DeleteBtn_Tapped;
                this.deleteBtn.Tapped += DeleteBtn_Tapped;


            }
            catch (Exception ex)
            {
                Log.Error(ex, false);
            }
        }

        private async void DeleteBtn_Tapped(object sender, EventArgs e)
        {
            // The confirmation is shown on the application's main page; only "Yes" continues.
            var response = await App.CurrentApp.MainPage.DisplayAlert("Delete Contact","Are you sure  you want to delete this contact?","Yes","No");

            if (response)
            {
                // ViewModel is read after the await, so the delete runs on whichever view model is
                // set when the dialog closes.
                if (this.ViewModel != null)
                {
                    this.ViewModel.DeleteContactCommand.Execute(null);
                }
            }
        }
    }
}

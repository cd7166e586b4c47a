/*
 * Loads a contact's details from the contacts service, then its photo, and exposes them as a
 * one-row list the page binds to. Init starts the first load through LoadDetailsCommand, and
 * RefreshData runs the same path for pull-to-refresh. Each load registers a cancellable command
 * request under LoadDetailsCommandKey so other code can stop it. The photo arrives later through a
 * cache event, which SubscribeEvents attaches and UnSubscribeEvents detaches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using QuabeRia.Apps.Common.Cache;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Data;
using QuabeRia.Apps.Common.Utils;
using Plugin.Messaging;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.ViewModel
{
    /// <summary>
    /// View model of the contact details page. It loads the contact from the server when the page
    /// first appears and on pull-to-refresh, then its photo, and dials phone numbers.
    /// </summary>
    public class ContactDetailsViewModel : Contact.BaseContactViewModel
    {
        /// <summary>
        /// Key under which the running load's command request is registered and later removed.
        /// </summary>
        public const string LoadDetailsCommandKey = "LoadDetailsCommand";

        public event EventHandler ExecuteLoadDetailsStartedEvent;
        public event EventHandler ExecuteLoadDetailsFinishedEvent;

        private IList _contactDetailsList;
        private Command<bool> _loadDetailsCommand;
        private Command<string> _phoneCallCommand;

        public ContactDetailsViewModel(Folder folder, ContactDetails contactDetails) : base(folder, contactDetails)
        {
            // A single row bound to this view model. Replacing the whole list, not the row, is
            // what makes the view rebuild.
            _contactDetailsList = new List<ContactDetailsItem> { new ContactDetailsItem(this) };
        }

        public override void Init()
        {
            base.Init();
            RefreshData();
        }

        /// <summary>
        /// Replaced by a new list after each load, so the bound row is rebuilt.
        /// </summary>
        public IList ContactDetailsList
        {
            get { return _contactDetailsList; }
            private set
            {
                _contactDetailsList = value;
                OnPropertyChanged();
            }
        }

        public override void SubscribeEvents()
        {
            base.SubscribeEvents();
            CacheApp.Cache.LoadPhotoContactCommandFinishedEvent += Cache_LoadPhotoContactCommandFinishedEvent;
        }

        public override void UnSubscribeEvents()
        {
            base.UnSubscribeEvents();
            CacheApp.Cache.LoadPhotoContactCommandFinishedEvent -= Cache_LoadPhotoContactCommandFinishedEvent;
        }

        private void Cache_LoadPhotoContactCommandFinishedEvent(object sender, EventArgs e)
        {
            // The cache raises this event for every contact photo, so only a non-null response for
            // this contact's UniqueId is applied.
            if (e is DataEventArgs args && args.Response != null && args.ItemId == ContactDetails?.UniqueId)
            {
                // The update changes bound properties, so it is posted to the main thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    ContactDetails.ContactPhoto = args.Response;
                    ContactDetailsList = new List<ContactDetailsItem> { new ContactDetailsItem(this) };
                });
            }
        }

        public Command<bool> LoadDetailsCommand => _loadDetailsCommand ?? (_loadDetailsCommand = new Command<bool>(ExecuteLoadDetails));

        public Command<string> PhoneCallCommand => _phoneCallCommand ?? (_phoneCallCommand = new Command<string>(ExecutePhoneCall));

        public void RefreshData(bool isPullToRefresh = false)
        {
            LoadDetailsCommand.Execute(isPullToRefresh);
        }

        /// <summary>
        /// Dropped while a load runs. Pull-to-refresh sets only IsPullToRefresh; a failed load
        /// keeps the details shown.
        /// </summary>
        private async void ExecuteLoadDetails(bool isPullToRefresh)
        {
            // Without a folder or a contact id there is nothing to request.
            if (IsBusy || Folder == null || ContactDetails == null) return;

            try
            {
                if (isPullToRefresh)
                {
                    IsPullToRefresh = true;
                }
                else
                {
                    IsBusy = true;
                }

                ExecuteLoadDetailsStartedEvent?.Invoke(this, null);
                // The request's CancelToken is passed to the service call, so cancelling the
                // request cancels the call.
                var commandRequest = AddCommandRequest(LoadDetailsCommandKey, LoadDetailsCommand, isPullToRefresh);
                IContactsService contactsService = ServiceFactory.CreateContactService();
                ContactDetails details = await contactsService.GetContactDetails(Folder.Base64EntryId, ContactDetails.UniqueId, commandRequest.CancelToken.Token);
                if (details != null)
                {
                    ContactDetails = details;
                    // A photo fetched before shows until the fresh one arrives.
                    var photo = new PhotoContactData { Folder = Folder, ContactId = details.UniqueId, FileName = CacheApp.Cache.GetUserDirectoryPath() + details.UniqueId.Replace('/', '_') + ".png" };
                    if (details.HasPicture && CurrentApp.FileStorageService.IsFileExists(photo.FileName))
                    {
                        details.ContactPhoto = photo.FileName;
                    }
                    ContactDetailsList = new List<ContactDetailsItem> { new ContactDetailsItem(this) };
                    if (details.HasPicture)
                    {
                        // The downloaded photo comes back through
                        // Cache_LoadPhotoContactCommandFinishedEvent.
                        CacheApp.Cache.LoadPhotoCommand.Execute(photo);
                    }
                }

                // Reached only when the service call did not throw.
                RemoveCommandRequest(LoadDetailsCommandKey);
            }
            catch (OperationCanceledException)
            {
                // ContactDetailsView cancels the load before it dials, mails or opens a map.
            }
            catch (Exception ex)
            {
                Log.Error(ex, false);
            }
            finally
            {
                // Both flags are cleared whichever one was set, so the next load is accepted.
                IsBusy = false;
                IsPullToRefresh = false;
                ExecuteLoadDetailsFinishedEvent?.Invoke(this, null);
            }
        }

        private void ExecutePhoneCall(string number)
        {
            var phoneDialer = CrossMessaging.Current.PhoneDialer;
            // Empty numbers and devices that cannot dial are ignored without notice.
            if (!string.IsNullOrEmpty(number) && phoneDialer.CanMakePhoneCall)
            {
                phoneDialer.MakePhoneCall(number);
            }
        }
    }
}

/*
 * Deletes a contact on the server and then from the local cache. CreateContactRepo wires the
 * repository to the service factory's contact service and the shared CacheApp.Cache.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Cache;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Services.Contacts
{
    public class ContactRepo
    {
        readonly IContactsService ContactsHttpService;

        readonly CacheApp CacheApp;

        public ContactRepo(IContactsService contactsHttpService, CacheApp cacheApp)
        {
            ContactsHttpService = contactsHttpService;
            CacheApp = cacheApp;
        }

        public static ContactRepo CreateContactRepo()
        {
            var contactsHttpService = ServiceFactory.CreateContactService();
            return new ContactRepo(contactsHttpService, CacheApp.Cache);
        }

        public async Task<bool> RemoveContactAsync(Folder folder, string contactId, CancellationToken cancelationToken)
        {
            var httpResult = await ContactsHttpService.DeleteContact(folder.Base64EntryId, contactId, cancelationToken);

            // A non-empty server reply is an error message and is thrown before the cache changes,
            // so the cache still holds the contact.
            if (!string.IsNullOrEmpty(httpResult))
            {
                throw new ContactDeleteException(httpResult);
            }

            // The boolean result is whatever the cache removal reports.
            return await CacheApp.RemoveContactFromCacheAsync(folder, contactId, cancelationToken);
        }

    }

    class ContactDeleteException : Exception
    {
        public ContactDeleteException(string message) : base(message)
        {
        }

    }
}

/*
 * Mirrors server contacts into the device contact book and records each change as a NativeItemMap
 * through ItemMapManager. PrepareProcessorCache must run first: it loads every item map and keeps
 * those still present after replaying adds and removes, and the other two public methods throw
 * until it has run. AddToCantactBook adds contacts that have no map yet, with photos from the
 * injected provider. RemoveOutdatedContacts deletes a folder's device contacts that are missing
 * from the given list. Both queue new maps as pending and call SyncData at the end, but neither
 * refreshes ExistingItemMaps, so a new snapshot needs another PrepareProcessorCache.
 */
using System;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Utils;
using System.IO;
using System.Linq;

namespace QuabeRia.Apps.Common.Services.NativeSync
{
    public class RealContactProcessor : IContactProcessor
    {
        private readonly IDeviceContactsService DeviceContactsService;
        private readonly ItemMapManager ItemMapManager;
        private readonly Func<Folder, ContactDetails, CancellationToken, Task<Stream>> ContactPhotoProvider;
        private bool IsInstancePrepared;

        /// <summary>
        /// Starts empty and holds the snapshot taken by the last PrepareProcessorCache.
        /// </summary>
        IReadOnlyList<NativeItemMap> ExistingItemMaps = new List<NativeItemMap>();

        public RealContactProcessor(IDeviceContactsService deviceContactsService, Func<Folder, ContactDetails, CancellationToken, Task<Stream>> contactPhotoProvider, ItemMapManager itemMapManager)
        {
            DeviceContactsService = deviceContactsService;
            ItemMapManager = itemMapManager;
            ContactPhotoProvider = contactPhotoProvider;
        }

        /// <summary>
        /// Matches on the server UniqueId alone, across all folders.
        /// </summary>
        bool IsNotAdded(ContactDetails contact)
        {
            var itemMap = ExistingItemMaps.FirstOrDefault(item => item.ExchangeItemId == contact.UniqueId);
            return itemMap == null;
        }

        public async Task PrepareProcessorCache(CancellationToken cancellationToken)
        {
            var allItems = await ItemMapManager.ReadAllNativeItemMaps(cancellationToken);
            ExistingItemMaps = ItemMapsUtils.FilterOnlyNotRemovedContacts(allItems);
            IsInstancePrepared = true;
        }

        public async Task RemoveOutdatedContacts(IReadOnlyList<ContactDetails> contactDetails, string folderId, CancellationToken cancellationToken)
        {
            if (!IsInstancePrepared)
            {
                throw new Exception("Instance of ContactProcessor is not prepared");
            }
            // This is a deferred query, so it is evaluated against the snapshot each time it is
            // enumerated.
            var folderItemMaps = ExistingItemMaps.Where(item => item.FolderEntryId == folderId);

            if (!folderItemMaps.Any())
            {
                return;
            }

            // ToImmutableDictionary throws if the given list repeats a UniqueId.
            var contactDetailsDict = contactDetails.ToImmutableDictionary(item => item.UniqueId);

            try
            {
                foreach (var itemMap in folderItemMaps)
                {
                    // Each mapped contact whose server id is absent from the list is deleted on
                    // the device and a Remove map is queued; with maps for A and B and details
                    // only for A, B is removed.
                    if (!contactDetailsDict.ContainsKey(itemMap.ExchangeItemId))
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        DeviceContactsService.DeleteContact(itemMap.DeviceItemId);
                        var removedItemMap = CreateRemovedItemMaps(itemMap);
                        await ItemMapManager.AddPending(removedItemMap, cancellationToken);
                    }
                }
            }
            catch(Exception ex)
            {
                throw ex;
            }
            finally
            {
                // In a finally block, SyncData is called even after a failure or cancellation,
                // together with the maps queued so far.
                await ItemMapManager.SyncData(cancellationToken);
            }
        }

        /// <summary>
        /// Calls contactAddedCallback for every contact handled, whether it is newly added or was
        /// already mapped.
        /// </summary>
        public async Task AddToCantactBook(IReadOnlyList<ContactDetails> contactDetails, Folder folder, Action<ContactDetails> contactAddedCallback, CancellationToken cancellationToken)
        {
            if (!IsInstancePrepared)
            {
                throw new Exception("Instance of ContactProcessor is not prepared");
            }
            try
            {
                foreach (var contact in contactDetails)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (IsNotAdded(contact))
                    {
                        // The provider may return null when there is no photo; the stream goes to
                        // AddContact as is and is closed once the contact is added.
                        Stream photoStream = await ContactPhotoProvider.Invoke(folder, contact, cancellationToken);
                        // The contact and folder identifiers returned here become the DeviceItemId
                        // and DeviceFolderId of the new map.
                        var result = DeviceContactsService.AddContact(contact, folder.DisplayName, photoStream);
                        photoStream?.Dispose();
                        contactAddedCallback(contact);
                        var map = CreateAddedItemMaps(contact, folder, result);
                        await ItemMapManager.AddPending(map, cancellationToken);
                    }
                    else
                    {
                        contactAddedCallback(contact);
                    }
                }
            }
            catch (Exception ex)
            {
                throw ex;
            } finally
            {
                // Unlike RemoveOutdatedContacts, this method skips syncing the pending maps when
                // cancellation was requested.
                if (!cancellationToken.IsCancellationRequested) {
                    await ItemMapManager.SyncData(cancellationToken);
                }
            }
        }

        /// <summary>
        /// Copies the identifiers of an existing map and marks the copy as Remove, which later
        /// replays treat as dropping that DeviceItemId.
        /// </summary>
        NativeItemMap CreateRemovedItemMaps(NativeItemMap nativeItemMap)
        {
            return new NativeItemMap
            {
                DeviceItemId = nativeItemMap.DeviceItemId,
                ExchangeItemId = nativeItemMap.ExchangeItemId,
                FolderEntryId = nativeItemMap.FolderEntryId,
                DeviceFolderId = nativeItemMap.DeviceFolderId,
                Action = NativeItemMapAction.Remove,
                Type = NativeItemMapType.Contact
            };
        }

        NativeItemMap CreateAddedItemMaps(ContactDetails contact, Folder folder, ContactAddingResult result)
        {
            return new NativeItemMap
            {
                DeviceItemId = result.ContactIdentifier,
                ExchangeItemId = contact.UniqueId,
                FolderEntryId = folder.Base64EntryId,
                DeviceFolderId = result.FolderIdentifier,
                Action = NativeItemMapAction.Add,
                Type = NativeItemMapType.Contact
            };
        }
    }
}

using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Utils
{
    /// <summary>
    /// Platform access to the device address book and its containers.
    /// </summary>
    public interface IDeviceContactsService
    {
        Task<bool> RequestContactsPermissionIfNeeded();

        bool HasContactsPermission();

        /// <summary>
        /// folderName names the container the contact goes into. photoStream is optional.
        /// </summary>
        ContactAddingResult AddContact(ContactDetails contact, string folderName, Stream photoStream = null);

        /// <summary>
        /// Checks if contact is exists for iOS (identity is unique key at ContactStore)
        /// On Droid _IDENTITY_ is a profile Guid('containerId') or email, so we can skip this check operation for this platform.
        /// </summary>
        bool IsContactExists(string identifier);

        /// <summary>
        /// The photo is written only when updatePhotoRequired is true.
        /// </summary>
        void UpdateContact(string contactId, ContactDetails updatedContact, Stream photoStream, bool updatePhotoRequired);

        void DeleteContact(string contactId);

        /// <summary>
        /// Batch contact deletion is supported only for iOS.
        /// On Droid it parse to multiple DeleteContact(string contactId).
        /// </summary>
        void DeleteContacts(List<string> contactIds);

        void DeleteFolder(string identifier);

        void RenameFolder(string identifier, string name);

        /// <summary>
        /// Legal containers are the ones that can hold the synced contacts.
        /// </summary>
        bool HasLegalContainers();

        bool IsContainerExists(string identifier);

        /// <summary>
        /// Looks up a device container by its identifier.
        /// </summary>
        Container ContainerWithId(string identifier);

        List<Container> GetLegalContainers();
    }
}

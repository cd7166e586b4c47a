using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuabeRia.Apps.Common.Models;

namespace QuabeRia.Apps.Common.Services.NativeSync
{
    /// <summary>
    /// Writes server contacts into the device address book.
    /// </summary>
    public interface IContactProcessor
    {
        /// <summary>
        /// We have to prepare storage to check if contact is exists by prop:
        ///     ExchangeId, RemoteContactId (extensions)
        /// </summary>
        Task PrepareProcessorCache(CancellationToken cancellationToken);
        
        /// <summary>
        /// List of contacts to remove from device contact book
        /// </summary>
        Task RemoveOutdatedContacts(IReadOnlyList<ContactDetails> contactDetails,
            string folderId,
            CancellationToken cancellationToken);

        /// <summary>
        /// The callback runs for each contact added, so the caller can record its item map. Call
        /// PrepareProcessorCache first so that existing contacts are found.
        /// </summary>
        Task AddToCantactBook(IReadOnlyList<ContactDetails> contactDetails,
            Folder folder,
            Action<ContactDetails> contactAddedCallback,
            CancellationToken cancellationToken);
    }
}

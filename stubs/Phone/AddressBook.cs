// Stand-in for the phone's address book (accounts, groups, contacts kept in memory) and for the
// platform's background native sync jobs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using QuabeRia.Apps.Common.Http.Services;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.PlatformServices;
using QuabeRia.Apps.Common.Services.NativeSync;
using QuabeRia.Apps.Common.Services.NativeSync.Container;
using QuabeRia.Apps.Common.Utils;
using QuabeRia.Apps.Common.DI;
using QuabeRia.Apps.Common.Services.User;

namespace QuabeRia.Phone
{
    public class AddressBook : IDeviceContactsService, IContainerDelegate
    {
        public class Group
        {
            public string Identifier;
            public string Name;
            public string ContainerIdentifier;
        }

        public class Entry
        {
            public string Identifier;
            public string GroupIdentifier;
            public ContactDetails Contact;
            /// <summary>
            /// Only the photo's length in bytes is kept, and the picture itself is dropped; 0
            /// stands for no photo.
            /// </summary>
            public int PhotoBytes;
        }

        private readonly object _lock = new object();

        /// <summary>
        /// The phone has just one local account, with a fixed identifier, and nothing here adds or
        /// removes accounts.
        /// </summary>
        public List<Container> Containers { get; } = new List<Container>
        {
            new Container { Identifier = "local-0001", Name = null, Type = Container.AccountType.Local }
        };

        public List<Group> Groups { get; } = new List<Group>();

        public List<Entry> Contacts { get; } = new List<Entry>();

        /// <summary>
        /// Permission comes from PHONE_CONTACTS_PERMISSION and is granted unless the variable reads
        /// exactly "denied"; no permission prompt is ever shown.
        /// </summary>
        public bool PermissionGranted { get; set; } =
            Environment.GetEnvironmentVariable("PHONE_CONTACTS_PERMISSION") != "denied";

        /// <summary>
        /// A device asks the user the first time, whereas this only reports the fixed permission.
        /// </summary>
        public Task<bool> RequestContactsPermissionIfNeeded() => Task.FromResult(PermissionGranted);

        public bool HasContactsPermission() => PermissionGranted;

        public ContactAddingResult AddContact(ContactDetails contact, string folderName, Stream photoStream = null)
        {
            lock (_lock)
            {
                Group group = Groups.FirstOrDefault(g => g.Name == folderName);
                if (group == null)
                {
                    group = new Group
                    {
                        Identifier = Guid.NewGuid().ToString("N"),
                        Name = folderName,
                        ContainerIdentifier = Containers[0].Identifier
                    };
                    Groups.Add(group);
                }
                var entry = new Entry
                {
                    Identifier = Guid.NewGuid().ToString("N"),
                    GroupIdentifier = group.Identifier,
                    Contact = Copy(contact),
                    PhotoBytes = Length(photoStream)
                };
                Contacts.Add(entry);
                return new ContactAddingResult { ContactIdentifier = entry.Identifier, FolderIdentifier = group.Identifier };
            }
        }

        public bool IsContactExists(string identifier)
        {
            lock (_lock)
            {
                return Contacts.Any(c => c.Identifier == identifier);
            }
        }

        public void UpdateContact(string contactId, ContactDetails updatedContact, Stream photoStream, bool updatePhotoRequired)
        {
            lock (_lock)
            {
                Entry entry = Contacts.FirstOrDefault(c => c.Identifier == contactId);
                if (entry == null)
                    throw new UpdateNonExistentContactException();
                entry.Contact = Copy(updatedContact);
                if (updatePhotoRequired)
                    entry.PhotoBytes = Length(photoStream);
            }
        }

        public void DeleteContact(string contactId)
        {
            lock (_lock)
            {
                Contacts.RemoveAll(c => c.Identifier == contactId);
            }
        }

        public void DeleteContacts(List<string> contactIds)
        {
            lock (_lock)
            {
                Contacts.RemoveAll(c => contactIds.Contains(c.Identifier));
            }
        }

        public void DeleteFolder(string identifier)
        {
            lock (_lock)
            {
                Groups.RemoveAll(g => g.Identifier == identifier);
            }
        }

        public void RenameFolder(string identifier, string name)
        {
            lock (_lock)
            {
                Group group = Groups.FirstOrDefault(g => g.Identifier == identifier);
                if (group != null)
                    group.Name = name;
            }
        }

        public bool HasLegalContainers() => Containers.Count > 0;

        public bool IsContainerExists(string identifier) => Containers.Any(c => c.Identifier == identifier);

        public Container ContainerWithId(string identifier) => Containers.FirstOrDefault(c => c.Identifier == identifier);

        public List<Container> GetLegalContainers() => Containers.ToList();

        #region IContainerDelegate

        public bool IsDelayRequired() => false;

        public void DeleteCurrentContainer(User user) => NativeSyncInfoRepository.Shared.SetCurrentContainer(user, null);

        public bool IsContainerAvailable()
        {
            Container current = NativeSyncInfoRepository.Shared.GetCurrentContainer();
            return current != null && IsContainerExists(current.Identifier);
        }

        #endregion

        /// <summary>
        /// "try": loads the user, picks the only account as the switch does when none is chosen yet,
        /// then runs NativeSyncFlow.StartNativeSync (past the licence check).
        /// </summary>
        public static void TryNativeSync() => Task.Run(async () =>
        {
            try
            {
                User user = await DIContainer.Shared.Resolve<UserService>().LoadUserAndStore();
                AddressBook book = DIContainer.Shared.Resolve<AddressBook>();
                if (!book.IsContainerAvailable() && book.Containers.Count == 1)
                    NativeSyncInfoRepository.Shared.SetCurrentContainer(user, book.Containers[0]);
                NativeSyncResult result = await DIContainer.Shared.Resolve<NativeSyncFlow>().StartNativeSync(CancellationToken.None);
                Screen.Print("try: " + result?.GetType().Name);
            }
            catch (Exception ex)
            {
                Screen.Print("try: " + ex.Message);
            }
        });

        /// <summary>"contacts": the address book's groups and their contacts.</summary>
        public static void PrintContacts()
        {
            AddressBook book = DIContainer.Shared.Resolve<AddressBook>();
            lock (book._lock)
            {
                Screen.Print("Address book: " + book.Groups.Count + " group(s), " + book.Contacts.Count + " contact(s)");
                foreach (Group group in book.Groups)
                {
                    Screen.Print("Group: " + group.Name);
                    foreach (Entry entry in book.Contacts.Where(c => c.GroupIdentifier == group.Identifier))
                        Screen.Print("  " + entry.Contact?.DisplayName + (entry.PhotoBytes > 0 ? " (photo " + entry.PhotoBytes + " bytes)" : ""));
                }
            }
        }

        /// <summary>"contacts delete NAME": the user deletes a contact from the address book.</summary>
        public static void DeleteContactNamed(string name)
        {
            AddressBook book = DIContainer.Shared.Resolve<AddressBook>();
            lock (book._lock)
                book.Contacts.RemoveAll(c => c.Contact?.DisplayName == name);
        }

        private static ContactDetails Copy(ContactDetails contact) =>
            JsonConvert.DeserializeObject<ContactDetails>(JsonConvert.SerializeObject(contact));

        private static int Length(Stream stream)
        {
            if (stream == null)
                return 0;
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return (int)memory.Length;
            }
        }
    }

    /// <summary>The platform's periodic background job, calling the native sync controller.</summary>
    public class PeriodicScheduler : IPeriodicScheduler
    {
        private readonly Lazy<INativeSyncController> _controller;
        private Timer _timer;

        public PeriodicScheduler(Lazy<INativeSyncController> controller)
        {
            _controller = controller;
        }

        public void SchedulePeriodicSync()
        {
            // PHONE_SYNC_PERIOD gives the period in seconds, with 900 (15 minutes) when it is
            // unset or not a whole number; the first run comes one full period after scheduling.
            int seconds = int.TryParse(Environment.GetEnvironmentVariable("PHONE_SYNC_PERIOD"), out int s) ? s : 900;
            _timer?.Dispose();
            // A plain timer fires exactly on the period, whereas a platform's background scheduler
            // picks the run times itself. Sync returns at once, so each tick starts a new job
            // whether or not the last one has finished.
            _timer = new Timer(_ => _controller.Value.Sync(), null, TimeSpan.FromSeconds(seconds), TimeSpan.FromSeconds(seconds));
        }

        public void CancelPeriodicSync()
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    /// <summary>Drives the app's NativeSyncFlow the way a platform head does.</summary>
    public class NativeSyncController : INativeSyncController
    {
        private readonly Lazy<NativeSyncFlow> _flow;
        private CancellationTokenSource _jobs = new CancellationTokenSource();

        public NativeSyncController(Lazy<NativeSyncFlow> flow)
        {
            _flow = flow;
        }

        public void EnableAndStart() => Run(async ct =>
        {
            await ServiceFactory.CreateNativeSyncService().ChangeNativeSyncStatus(ct, NativeSyncStatus.Enabled);
            return await _flow.Value.StartSyncOrProceedWithRemoval(ct);
        });

        public void Sync(string folderCacheGuid = null) =>
            Run(ct => _flow.Value.StartSyncOrProceedWithRemoval(ct, folderCacheGuid));

        public void Disable() => Run(ct => _flow.Value.EraseAllContacts(ct));

        public void CancelAllJobs()
        {
            _jobs.Cancel();
            _jobs = new CancellationTokenSource();
        }

        private void Run(Func<CancellationToken, Task<NativeSyncResult>> job)
        {
            CancellationToken token = _jobs.Token;
            Task.Run(async () =>
            {
                try
                {
                    NativeSyncResult result = await job(token);
                    Console.Error.WriteLine("[native sync] " + result?.GetType().Name);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine("[native sync] " + ex.Message);
                }
            });
        }
    }
}

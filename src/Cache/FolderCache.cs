using System;
using System.Collections.Generic;
using System.Linq;
using PropertyChanged;
using Xamarin.Essentials;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Models.Cache;
using QuabeRia.Apps.Common.Utils;
using Autofac;
using Humanizer;

namespace QuabeRia.Apps.Common.Cache
{
    /// <summary>
    /// This is the complete cache for a given folder, be it Contacts / Appointments / Mail
    /// </summary>
    [Serializable()]
    public class FolderCache : Folder
    {
        #region Vars and Consts

        /// <summary>
        /// Upper bound for a page request; GetFirstPageSizeForContacts returns it once the folder
        /// holds 80 or more contacts.
        /// </summary>
        public const int MAX_PAGE_SIZE_REQUEST = 100;

        /// <summary>
        /// Lowercased search value mapped to every contact that carries it. It is not serialized,
        /// so UpdateData must rebuild it after a cache is loaded.
        /// </summary>
        [NonSerialized] Dictionary<string, List<ContactDetails>> _dictSearchKeyContacts = new Dictionary<string, List<ContactDetails>>();
        /// <summary>
        /// Lowercased search value mapped to the first original-case spelling seen, which is what
        /// search results report back.
        /// </summary>
        [NonSerialized] Dictionary<string, string> _dictSearchKeyActual = new Dictionary<string, string>();

        readonly List<ContactDetails> _listContact = new List<ContactDetails>();
        readonly List<AppointmentCacheItem> _listAppointment = new List<AppointmentCacheItem>();
        List<Folder> _listSubFolder = new List<Folder>();
        /// <summary>
        /// One lock guards the lists, the search maps and the setters. Getters read their fields
        /// without taking it.
        /// </summary>
        object _lock = new object();

        string _waterMark = "";
        bool _moreAvaliable = false;
        string _pathCacheFile = "";
        bool _isSyncFolders = false;
        bool _isSyncContacts = false;
        bool _isSyncAppointments = false;

        #endregion

        #region Properties

        public string WaterMark
        {
            get
            {
                return _waterMark;
            }
            set
            {
                lock (_lock)
                {
                    _waterMark = value;
                }
            }
        }

        public bool MoreAvaliable
        {
            get
            {
                return _moreAvaliable;
            }
            set
            {
                lock (_lock)
                {
                    _moreAvaliable = value;
                }
            }
        }

        public string PathCacheFile
        {
            get
            {
                return _pathCacheFile;
            }
            set
            {
                lock (_lock)
                {
                    _pathCacheFile = value;
                }
            }
        }

        public List<Folder> ListSubFolder
        {
            get
            {
                // Callers get an empty list rather than null, but a list handed back for a null
                // field is not stored, so adding to it is lost.
                return _listSubFolder != null ? _listSubFolder : new List<Folder>();
            }
            set
            {
                lock (_lock)
                {
                    _listSubFolder = value;
                }
            }
        }

        /// <summary>
        /// We Keep track of a flag to denote that a null request was found from the server and flag accordingly since WaterMark is lagging by one or more
        /// background calls
        /// </summary>
        public bool IsSyncFolders
        {
            get
            {
                return _isSyncFolders;
            }
            set
            {
                lock (_lock)
                {
                    _isSyncFolders = value;
                }


            }
        }

        /// <summary>
        /// We Keep track of a flag to denote that a null request was found from the server and flag accordingly since WaterMark is lagging by one or more
        /// background calls
        /// </summary>
        public bool IsSyncContacts
        {
            get
            {
                return _isSyncContacts;
            }
            set
            {
                lock (_lock)
                {
                    _isSyncContacts = value;
                }


            }
        }

        /// <summary>
        /// We Keep track of a flag to denote that a null request was found from the server and flag accordingly since WaterMark is lagging by one or more
        /// background calls
        /// </summary>
        public bool IsSyncAppointments
        {
            get
            {
                return _isSyncAppointments;
            }
            set
            {
                lock (_lock)
                {
                    _isSyncAppointments = value;
                }


            }
        }


        public string SyncStatus
        {
            get
            {
                string syncStatus = "";

                if (IsSyncFolders)
                {
                    syncStatus += "Syncing folders";
                }
                if (IsSyncContacts)
                {
                    syncStatus += syncStatus != "" ? ", contacts" : "Syncing contacts";
                }
                if (IsSyncAppointments)
                {
                    syncStatus += syncStatus != "" ? ", events" : "Syncing events";
                }

                if (!string.IsNullOrEmpty(syncStatus))
                {
                    syncStatus += "...";
                }

                if (!IsSyncFolders && !IsSyncContacts && !IsSyncAppointments)
                {
                    syncStatus = "Up to date";
                }

                // Trimming drops stray commas and spaces at the ends; with folders and contacts
                // syncing the text is "Syncing folders, contacts...".
                syncStatus = syncStatus.Trim(new char[] { ',', ' ' });
                return syncStatus;
            }
        }

        /// <summary>
        /// Summary such as "2 folders, 15 contacts" or "1 event"; "Empty folder" when no subfolders
        /// and no items are counted.
        /// </summary>
        public string SyncResult
        {
            get
            {
                string syncStatus = "";

                if (ListSubFolder != null && ListSubFolder.Count > 0)
                {
                    syncStatus += ListSubFolder.Count.ToString();
                    // The trailing ", " is removed by the trim below when nothing follows it.
                    syncStatus += ListSubFolder.Count == 1 ? " folder, " : " folders, ";
                }

                if (Type == Models.Enums.ExchangeFolderType.Contact)
                {
                    int count = GetContacts().Count();
                    if (count > 0)
                    {
                        syncStatus += count.ToString();
                        syncStatus += count == 1 ? " contact" : " contacts";
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(syncStatus)) syncStatus = "Empty folder";
                    }
                }
                else if (Type == Models.Enums.ExchangeFolderType.Appointment)
                {
                    // The event count comes from the instance generator rather than from
                    // _listAppointment.
                    int count = new AppointmentInstanceGenerator().ApptsCount(this);
                    if (count > 0)
                    {
                        syncStatus += count.ToString();
                        syncStatus += count == 1 ? " event" : " events";
                    }
                    else
                    {
                        if (string.IsNullOrEmpty(syncStatus)) syncStatus = "Empty folder";
                    }
                }

                if (string.IsNullOrEmpty(syncStatus)) syncStatus = "Empty folder";

                syncStatus = syncStatus.Trim(new char[] { ',', ' ' });
                return syncStatus;
            }
        }

        #endregion

        #region Constructor

        public FolderCache()
        {
            
        }

        public FolderCache(Folder _folder)
        {
            Init(_folder);
        }

        /// <summary>
        /// Copies only the base Folder fields; the cache lists, sync flags and watermark keep their
        /// defaults.
        /// </summary>
        protected virtual void Init(Folder _folder)
        {
            this.Base64EntryId = _folder.Base64EntryId;
            this.ParentBase64EntryId = _folder.ParentBase64EntryId;
            this.Name = _folder.Name;
            this.Type = _folder.Type;
            this.HasSubfolders = _folder.HasSubfolders;
            this.SubFolders = _folder.SubFolders;
            this.ItemsCount = _folder.ItemsCount;
            this.FolderPermission = _folder.FolderPermission;
        }

        /// <summary>
        /// Call after loading a cache: it clears all sync flags and rebuilds both search maps from
        /// the current contacts, since those maps are not serialized.
        /// </summary>
        public void UpdateData()
        {
            this.IsSyncFolders = false;
            this.IsSyncContacts = false;
            this.IsSyncAppointments = false;

            if(_listContact != null)
            {
                _dictSearchKeyContacts = new Dictionary<string, List<ContactDetails>>();
                _dictSearchKeyActual = new Dictionary<string, string>();

                foreach (ContactDetails contact in GetContacts())
                {
                    AddSearchData(contact);
                }
            }
        }

        #endregion

        #region Once more changes are made, call the following functions to update the cache of the given folder
        /// <summary>
        /// The contact is indexed for search even when it is not added to the list; AddSearchData
        /// ignores a null contact.
        /// </summary>
        public void AddContact(ContactDetails contactDetails)
        {
            lock (_lock)
            {
                if (_listContact != null && contactDetails != null)
                {
                    //Get most upto date Details
                    _listContact.Add(contactDetails);
                }
            }

            // Indexing happens after the lock is released, so a reader can briefly see the contact
            // in the list before it can be found by search.
            AddSearchData(contactDetails);
        }


        /// <summary>
        /// Swaps in the new details at the old position. The search maps are not touched, so any
        /// changed search values need RemoveSearchData and AddSearchData. Returns false when the
        /// UniqueId is not present.
        /// </summary>
        public bool UpdateContact(ContactDetails contactDetails)
        {
            lock (_lock)
            {
                //Retain the position of the older contacts
                ContactDetails existingContact = _listContact.FirstOrDefault(x => x.UniqueId == contactDetails.UniqueId);
                if (existingContact != null)
                {
                    int indexOf = _listContact.IndexOf(existingContact);
                    _listContact.Remove(existingContact);

                    // After the removal, indexOf is at most Count, so Insert is valid and also
                    // covers the last position.
                    if (_listContact != null && indexOf >= 0 && indexOf <= _listContact.Count)
                    {
                        _listContact.Insert(indexOf, contactDetails);
                    }

                    return true;
                }
            }

            return false;
        }


        public void RemoveContact(ContactDetails contactDetails)
        {
            lock (_lock)
            {
                if (_listContact != null && contactDetails != null)
                {
                    _listContact.Remove(contactDetails);
                }
            }

            RemoveSearchData(contactDetails);
        }


        /// <summary>
        /// A contact listed under the same value twice is added twice; no duplicate check is made.
        /// </summary>
        public void AddSearchData(ContactDetails contactDetails)
        {
            if (contactDetails == null) return;

            //Get Search Key Values for all contacts
            var listSearchKeyValues = contactDetails.GetSearchKeyValues(true);

            lock (_lock)
            {
                foreach (string searchKeyValue in listSearchKeyValues)
                {
                    if (searchKeyValue == null) continue;

                    string searchKeyValueLower = searchKeyValue.ToLower();
                    // The first spelling seen becomes the actual value; later spellings that
                    // differ only in case share its entry.
                    if (!_dictSearchKeyContacts.ContainsKey(searchKeyValueLower))
                    {
                        _dictSearchKeyContacts[searchKeyValueLower] = new List<ContactDetails>();

                        //For actual value, select the first it finds and go with it
                        _dictSearchKeyActual[searchKeyValueLower] = searchKeyValue;
                    }
                    _dictSearchKeyContacts[searchKeyValueLower].Add(contactDetails);
                }
            }
        }


        /// <summary>
        /// Removes only the entry with a matching UniqueId, so an instance other than the indexed
        /// one still works.
        /// </summary>
        public void RemoveSearchData(ContactDetails contactDetails)
        {
            if (contactDetails == null) return;

            //Get Search Key Values for all contacts
            // The keys the contact was indexed under, since its name key changes with the
            // display setting.
            var listSearchKeyValues = contactDetails.GetSearchKeyValues(false);

            lock (_lock)
            {
                foreach (string searchKeyValue in listSearchKeyValues)
                {
                    if (searchKeyValue == null) continue;

                    string searchKeyValueLower = searchKeyValue.ToLower();
                    ContactDetails existingContact = null;

                    //Remove the given contact from cache
                    if (_dictSearchKeyContacts.ContainsKey(searchKeyValueLower))
                    {
                        var listContact = _dictSearchKeyContacts[searchKeyValueLower];

                        existingContact = listContact.FirstOrDefault(x => x.UniqueId == contactDetails.UniqueId);
                        if (existingContact != null) listContact.Remove(existingContact);

                        //If all contacts for given key have been removed, remove the key altogether
                        if (listContact.Count == 0)
                        {
                            _dictSearchKeyContacts.Remove(searchKeyValueLower);
                            _dictSearchKeyActual.Remove(searchKeyValueLower);
        }
                    }
                }
            }
        }

        /// <summary>
        /// Matches first by UniqueId, then by iCalUid when the UniqueId is not found and the
        /// iCalUid is not empty.
        /// </summary>
        public bool RemoveAppt(AppointmentCacheItem updatedApptDetails)
        {
            lock (_lock)
            {
                AppointmentCacheItem existingItem = _listAppointment.FirstOrDefault(x => x.UniqueId == updatedApptDetails.UniqueId);

                if(existingItem == null && !string.IsNullOrEmpty(updatedApptDetails.iCalUid))
                {
                    existingItem = _listAppointment.FirstOrDefault(x => x.iCalUid == updatedApptDetails.iCalUid);
                }

                if (existingItem != null)
                {
                    _listAppointment.Remove(existingItem);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Replaces the item in place when a match is found, otherwise appends it; always returns
        /// true.
        /// </summary>
        public bool UpdateOrAddAppt(AppointmentCacheItem updatedApptDetails)
        {
            lock (_lock)
            {
                //Retain the position of the older contacts
                AppointmentCacheItem existingItem = _listAppointment.FirstOrDefault(x => x.UniqueId == updatedApptDetails.UniqueId);

                if (existingItem == null && !string.IsNullOrEmpty(updatedApptDetails.iCalUid))
                {
                    existingItem = _listAppointment.FirstOrDefault(x => x.iCalUid == updatedApptDetails.iCalUid);
                }

                if (existingItem != null)
                {
                    int indexOf = _listAppointment.IndexOf(existingItem);
                    _listAppointment.Remove(existingItem);

                    if (_listAppointment != null && indexOf >= 0 && indexOf <= _listAppointment.Count)
                    {
                        _listAppointment.Insert(indexOf, updatedApptDetails);
                    }
                }
                else
                {
                    _listAppointment.Add(updatedApptDetails);
                }
            }

            return true;
        }
        #endregion

        public void SortContacts()
        {
            lock (_lock)
            {
                //Make sure the list is sorted
                if (_listContact != null)
                {
                    // Search results are sorted with the same comparer, so both lists keep one
                    // order.
                    _listContact.Sort(new ContactDetailsComparer());
                }
            }
        }

        #region GetContacts / GetAppointments / GetEmails

        string _searchPhraseActual = "";
        List<ContactDetails> _lastSearchListContact = null;

        public string SearchPhraseActual
        {
            get
            {
                return _searchPhraseActual;
            }
        }

        public List<ContactDetails> LastSearchListContact
        {
            get
            {
                return _lastSearchListContact;
            }
        }

        /// <summary>
        /// Returns a snapshot copy, so callers can enumerate it while other threads change the
        /// cache.
        /// </summary>
        public IEnumerable<ContactDetails> GetContacts()
        {
            List<ContactDetails> list = null;
            lock (_lock)
            {
                //Make sure that we are returning a new instance here
                //so that we don't try to enumerate a list
                //that's uninentionally being modified at the same time
                //in another thread
                list = new List<ContactDetails>(_listContact);
            }

            return list;
        }

        public IEnumerable<AppointmentCacheItem> GetAppts()
        {
            List<AppointmentCacheItem> list = null;
            lock (_lock)
            {
                //Make sure that we are returning a new instance here
                //so that we don't try to enumerate a list
                //that's uninentionally being modified at the same time
                //in another thread
                list = new List<AppointmentCacheItem>(_listAppointment);
            }

            return list;
        }

        /// <summary>
        /// Substring match on lowercased keys. It reads the maps under the lock and stores the last
        /// search without it. A blank phrase returns all contacts and an empty value dictionary. A
        /// null phrase throws on Trim.
        /// </summary>
        public IEnumerable<ContactDetails> GetContacts(string searchPhrase, out Dictionary<string, List<string>> dictSearchContactValues)
        {
            _searchPhraseActual = searchPhrase;
            dictSearchContactValues = new Dictionary<string, List<string>>();

            // Only spaces are trimmed, not other whitespace.
            searchPhrase = searchPhrase.Trim(new char[] { ' ' });
            if (string.IsNullOrEmpty(searchPhrase)) return GetContacts();

            searchPhrase = searchPhrase.ToLower();

            var dictContacts = new Dictionary<string, ContactDetails>();

            //We need to look for two thins here
            //In cases of phone types coming in search
            //it can end up being either one of those phone types
            //so look for something like mobile_001
            //When parsing the value, just take the one part to give correct result
            lock (_lock)
            {
                var listSerachKeys = _dictSearchKeyContacts.Keys.ToList();

                //Search for contacts matchin the search key
                foreach (string searchKeyValue in listSerachKeys)
                {
                    if (searchKeyValue.Contains(searchPhrase))
                    {
                        // For a key such as "0123_::_mobile", only the part before "_::_" counts, so
                        // a search for "mobile" does not match every contact that has a mobile
                        // number.
                        int indexOf_ = searchKeyValue.IndexOf("_::_");
                        string leftPart = searchKeyValue;
                        if (indexOf_ >= 0) leftPart = searchKeyValue.Substring(0, indexOf_);
                        if (!leftPart.Contains(searchPhrase))
                        {
                            continue;
                        }

                        foreach (ContactDetails contact in _dictSearchKeyContacts[searchKeyValue])
                        {
                            if (contact == null || contact.UniqueId == null) continue;

                            //For duplicates, this would be overwritten
                            dictContacts[contact.UniqueId] = contact;
                            if (!dictSearchContactValues.ContainsKey(contact.UniqueId))
                            {
                                dictSearchContactValues[contact.UniqueId] = new List<string>();
                            }

                            if (_dictSearchKeyActual.ContainsKey(searchKeyValue)) dictSearchContactValues[contact.UniqueId].Add(_dictSearchKeyActual[searchKeyValue]);
                        }
                    }
                }
            }

            var result = dictContacts.Values.ToList();
            result.Sort(new ContactDetailsComparer());

            _lastSearchListContact = result;

            return result;
        }


        /// <summary>
        /// Rounds the contact count up to a bucket: 0-19 gives 20, 20-39 gives 40, 40-79 gives 80,
        /// and 80 or more gives 100.
        /// </summary>
        public int GetFirstPageSizeForContacts()
        {
            var contacts = GetContacts();
            if (contacts == null) return 20;
            else if (contacts.Count() < 20) return 20;
            else if (contacts.Count() < 40) return 40;
            else if (contacts.Count() < 80) return 80;
            return MAX_PAGE_SIZE_REQUEST;
        }
        #endregion

        public class LoadCacheEventArgs : EventArgs
        {
            public FolderCache FolderCache
            {
                get;
                set;
            }
        }
    }
}

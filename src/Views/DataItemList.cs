using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Utils;

namespace QuabeRia.Apps.Common.Views
{
    /// <summary>
    /// A row of the folder and contact lists. Folder rows show the folder name and type icon;
    /// contact rows show the contact name, photo and the values a search matched.
    /// </summary>
    public class DataItemList : ItemList
    {
        private const string ContactPlaceholderImage = "contact.png";

        private Folder _folder;
        private double _maxSwipeOffset;
        private bool _isMakeSyncProcessing = false;
        private bool _isTopBorder = false;
        private bool _isSyncSource = false;

        public DataItemList()
        {
        }

        /// <summary>
        /// matchedValues holds "value_::_title" entries from the folder search; name matches are
        /// not repeated under the name.
        /// </summary>
        public DataItemList(ContactDetails contact, List<string> matchedValues, string searchPhrase)
        {
            ContactDetails = contact;
            Name = SettingsApp.GetContactName(contact);
            FormattedPhrase = searchPhrase;
            SearchDetails = matchedValues == null ? "" : string.Join("\n", matchedValues
                .Select(x => x.Split(new[] { ContactDetails.SEARCH_KEY_SEPARATOR }, StringSplitOptions.None))
                .Where(x => x.Length < 2 || x[1] != ContactDetails.SEARCH_NAME_FIELD_TITLE)
                .Select(x => x[0])
                .Distinct());
        }

        public Folder Folder
        {
            get { return _folder; }
            set
            {
                _folder = value;
                Name = _folder?.Name;
                OnPropertyChanged("Folder");
                OnPropertyChanged("Icon");
            }
        }

        public ContactDetails ContactDetails { get; }

        public string SearchDetails { get; } = "";

        public bool HasSearchDetails => !string.IsNullOrEmpty(SearchDetails);

        /// <summary>
        /// The sync source folder gets its synced icon, any other folder its type icon.
        /// </summary>
        public string Icon
        {
            get
            {
                if (_folder == null) return "";
                var syncManager = App.CurrentApp?.SyncManager;
                return IsSyncSource && syncManager != null ? syncManager.GetSyncSourceFolderIcon(_folder) : FolderTypeUtils.GetFolderIcon(_folder.Type);
            }
        }

        /// <summary>
        /// The file named by ContactPhoto once the photo is cached, else the placeholder.
        /// </summary>
        public string Photo
        {
            get
            {
                var path = ContactDetails?.ContactPhoto;
                return !string.IsNullOrEmpty(path) && File.Exists(path) ? path : ContactPlaceholderImage;
            }
        }

        public double MaxSwipeOffset
        {
            get { return _maxSwipeOffset; }
            set { _maxSwipeOffset = value; OnPropertyChanged("MaxSwipeOffset"); }
        }

        public bool IsMakeSyncProcessing
        {
            get { return _isMakeSyncProcessing; }
            set { _isMakeSyncProcessing = value; OnPropertyChanged("IsMakeSyncProcessing"); }
        }

        public bool IsTopBorder
        {
            get { return _isTopBorder; }
            set { _isTopBorder = value; OnPropertyChanged("IsTopBorder"); }
        }

        public bool IsSyncSource
        {
            get { return _isSyncSource; }
            set
            {
                _isSyncSource = value;
                OnPropertyChanged("IsSyncSource");
                OnPropertyChanged("Icon");
            }
        }

        public void UpdatePhoto()
        {
            OnPropertyChanged("Photo");
        }

        /// <summary>
        /// The first row gets the top border, every row but the last a bottom border.
        /// </summary>
        public static void CheckBorders(List<DataItemList> items)
        {
            if (items == null) return;
            for (int i = 0; i < items.Count; i++)
            {
                items[i].IsTopBorder = i == 0;
                items[i].IsBottomBorder = i < items.Count - 1;
            }
        }

        /// <summary>
        /// Marks the rows whose folder is the app's sync source folder and clears the others.
        /// </summary>
        public static void CheckSyncSourceItem(List<DataItemList> items)
        {
            if (items == null) return;
            var source = App.CurrentApp?.SyncManager?.SyncSourceFolderItem?.Folder;
            foreach (var item in items)
            {
                item.IsSyncSource = source != null && item.Folder != null && item.Folder.Base64EntryId == source.Base64EntryId;
            }
        }
    }
}

using System;
using System.ComponentModel;
using QuabeRia.Apps.Common.Utils;
using static QuabeRia.Apps.Common.Utils.FolderSyncInfo;

namespace QuabeRia.Apps.Common.Models.NativeSync
{
    /// <summary>
    /// A folder row of the native sync page; every displayed value derives from Info, so setting
    /// Info refreshes the whole row.
    /// </summary>
    public class FolderSyncInfoListModel : INotifyPropertyChanged
    {
        private static readonly string[] DerivedProperties =
        {
            nameof(FolderName), nameof(Subtitle), nameof(Status), nameof(LastSyncDate),
            nameof(IsSynced), nameof(IsAwaitingDelete), nameof(IsSyncing)
        };

        private FolderSyncInfo _info;

        public FolderSyncInfoListModel(FolderSyncInfo info)
        {
            _info = info;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public FolderSyncInfo Info
        {
            get => _info;
            set
            {
                _info = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Info)));
                foreach (var name in DerivedProperties)
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        public string FolderName => Info.Folder?.Name;

        /// <summary>
        /// The group name the contacts get in the address book.
        /// </summary>
        public string Subtitle => Info.Folder?.DisplayName;

        public FolderSyncInfoStatus Status => Info.Status;

        public DateTime LastSyncDate => Info.LastSynced;

        public bool IsSynced => Status == FolderSyncInfoStatus.Synced;

        public bool IsAwaitingDelete => Status == FolderSyncInfoStatus.AwaitingDelete;

        public bool IsSyncing => Status != FolderSyncInfoStatus.Waiting && !IsSynced && !IsAwaitingDelete;
    }
}

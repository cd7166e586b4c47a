/*
 * Holds the busy flag and the sync command of the sync-now row, reporting busy changes through
 * PropertyChanged.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace QuabeRia.Apps.Common.Models.NativeSync
{
    /// <summary>
    /// The "sync now" row; IsBusy shows a spinner instead of the button.
    /// </summary>
    public class TriggerSyncModel : INotifyPropertyChanged
    {
        private bool _isBusy;

        public TriggerSyncModel(bool isBusy, ICommand syncCommand)
        {
            _isBusy = isBusy;
            SyncCommand = syncCommand;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public ICommand SyncCommand { get; }

        public bool IsBusy
        {
            get => _isBusy;
            // Raises the event on every set, even when the value does not change.
            set { _isBusy = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBusy))); }
        }
    }
}

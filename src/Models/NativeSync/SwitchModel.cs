/*
 * Keeps the busy, enabled and available flags of the sync switch row and reports each change
 * through PropertyChanged, with the toggle handler passed in by the creator.
 */
using System;
using System.ComponentModel;

namespace QuabeRia.Apps.Common.Models.NativeSync
{
    /// <summary>
    /// The native sync on/off row: IsEnabled is the switch state, IsAvailable whether it can be
    /// used, IsBusy shows a spinner instead of the switch.
    /// </summary>
    public class SwitchModel : INotifyPropertyChanged
    {
        private bool _isBusy;
        private bool _isEnabled;
        private bool _isAvailable;

        /// <summary>
        /// Sets the fields directly, so building the model raises no change events.
        /// </summary>
        public SwitchModel(bool isBusy, bool isEnabled, bool isAvailable, Action<bool> onToggleCallback)
        {
            _isBusy = isBusy;
            _isEnabled = isEnabled;
            _isAvailable = isAvailable;
            OnToggleCallback = onToggleCallback;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Takes the new switch state; kept as given, including null.
        /// </summary>
        public Action<bool> OnToggleCallback { get; }

        public bool IsBusy
        {
            get => _isBusy;
            // Each setter raises its event even when the value is the same, so the view refreshes
            // on every assignment.
            set { _isBusy = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsBusy))); }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set { _isEnabled = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsEnabled))); }
        }

        public bool IsAvailable
        {
            get => _isAvailable;
            set { _isAvailable = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsAvailable))); }
        }
    }
}

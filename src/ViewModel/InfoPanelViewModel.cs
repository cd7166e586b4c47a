/*
 * View model for an info panel that has two looks: a page style (the default) and a settings
 * style, chosen by IsPageInfoPanel. Its colors are computed from that flag and from the sync
 * state, and the process button's label comes from whether the user may sync. Changing the flag,
 * or a sync-state event, raises change notices for the affected computed properties so bindings
 * refresh.
 */
using System;
using static QuabeRia.Apps.Common.Const;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.ViewModel
{
    public class InfoPanelViewModel : BaseViewModel
    {
        private bool _isPageInfoPanel = true;

        public InfoPanelViewModel(bool isPageInfoPanel = true)
        {
            _isPageInfoPanel = isPageInfoPanel;
            // Called in the constructor so the button text is announced at once.
            UpdateControls();
        }

        public bool IsPageInfoPanel {
            get { return _isPageInfoPanel; }
            // The setter raises every flag-dependent color, including both sync-button colors,
            // even when the value is unchanged.
            set { 
                _isPageInfoPanel = value;
                OnPropertyChanged("PanelBackColor");
                OnPropertyChanged("ValueTextColor");
                OnPropertyChanged("LabelTextColor");
                OnPropertyChanged("SignOutTextColor");

                OnPropertyChanged("SyncButtonBackColor");
                OnPropertyChanged("SyncButtonTextColor");

            }
        }

        private static Color SettingsSignOutColor = Color.FromHex("#1ba586");

        /// <summary>
        /// "Sync now" when the user may sync, otherwise "Visit"; UpdateControls raises it again.
        /// </summary>
        public string ProcessButtonText => SyncManager.IsUserSyncCan ? "Sync now" : "Visit";

        private string _descriptionUser = "";
        public string DescriptionUser => _descriptionUser;

        public Color PanelBackColor => _isPageInfoPanel ? _Const.APP_PANEL_BACK_COLOR : Color.White;
        public Color ValueTextColor => _isPageInfoPanel ? _Const.PROFILE_VALUE_TEXT_COLOR : _Const.LISTVIEW_TEXT_COLOR;
        public Color LabelTextColor => _isPageInfoPanel ? _Const.PROFILE_LABEL_TEXT_COLOR : Color.FromHex("#949494");
        public Color SignOutTextColor => _isPageInfoPanel ? _Const.PROFILE_LABEL_TEXT_COLOR : SettingsSignOutColor;      

        public Color SyncButtonBackColor {
            get {
                // While a sync runs, the button turns grey with white text in both styles.
                if (SyncManager.IsSyncProcessing)
                {
                    return Color.FromHex("#D1D1D1");
                }
                else {
                    return _isPageInfoPanel ? _Const.PROFILE_VALUE_TEXT_COLOR : _Const.APP_PANEL_BACK_COLOR; 
                }
            }
        }

        public Color SyncButtonTextColor
        {
            get
            {
                if (SyncManager.IsSyncProcessing)
                {
                    return Color.White;
                }
                else
                {
                    // When idle, the page style uses green text and the settings style uses white
                    // text.
                    return _isPageInfoPanel ? Color.FromHex("#56AE98") : Color.White;
                }
            }
        }

        public override void SubscribeEvents()
        {
            base.SubscribeEvents();
            // Without this subscription, the sync-button colors would not follow the sync state;
            // UnSubscribeEvents removes the same handler.
            SyncManager.IsSyncProcessingChangedEvent += SyncManager_IsSyncProcessingChangedEvent;
        }

        public override void UnSubscribeEvents()
        {
            base.UnSubscribeEvents();
            SyncManager.IsSyncProcessingChangedEvent -= SyncManager_IsSyncProcessingChangedEvent;
        }

        private void SyncManager_IsSyncProcessingChangedEvent(object sender, EventArgs e)
        {
            UpdateSyncProcessing();
        }

        /// <summary>
        /// Public so callers can refresh the button colors without waiting for the event.
        /// </summary>
        public void UpdateSyncProcessing()
        {
            OnPropertyChanged("SyncButtonBackColor");
            OnPropertyChanged("SyncButtonTextColor");
        }

        public override void UpdateControls()
        {
            base.UpdateControls();
			OnPropertyChanged("ProcessButtonText");
        }
    }
}

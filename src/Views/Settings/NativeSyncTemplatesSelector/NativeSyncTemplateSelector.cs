/*
 * Picks the cell template for each list item by its model type, mapping switch, folder-sync,
 * trigger and container models to four template properties that the consumer assigns.
 */
using QuabeRia.Apps.Common.Models.NativeSync;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.Views.Settings.NativeSyncTemplatesSelector
{
    public class NativeSyncTemplateSelector : DataTemplateSelector
    {
        public DataTemplate SwitcherCell { get; set; }
        public DataTemplate FolderSyncInfoCell { get; set; }
        public DataTemplate ManualTriggerCell { get; set; }
        public DataTemplate ContainerInfoCell { get; set; }

        protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
        {
            if (item is SwitchModel)
            {
                return SwitcherCell;
            }
            else if (item is FolderSyncInfoListModel)
            {
                return FolderSyncInfoCell;
            }
            else if (item is TriggerSyncModel)
            {
                return ManualTriggerCell;
            }
            else if (item is ContainerInfoModel)
            {
                return ContainerInfoCell;
            }
            // Any other item type gets null, and so does a matched type whose template property
            // was never set.
            return null;
        }
    }
}

/*
 * Fixes the bound view model type to InfoPanelViewModel for the info panel view.
 */
using QuabeRia.Apps.Common.Views.Base;
using QuabeRia.Apps.Common.ViewModel;

namespace QuabeRia.Apps.Common.Views
{
    public abstract class InfoPanelViewXaml : ModelBoundContentView<InfoPanelViewModel>
    {
    }
}

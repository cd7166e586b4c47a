/*
 * Empty abstract base that fixes the view-model-bound content view to BaseViewModel.
 */
using QuabeRia.Apps.Common.ViewModel;
using QuabeRia.Apps.Common.Views.Base;

namespace QuabeRia.Apps.Common.Views.Contacts
{
    public abstract class ButtonRowViewXaml : ModelBoundContentView<BaseViewModel>
    {
    }
}

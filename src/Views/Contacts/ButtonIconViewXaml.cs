/*
 * Empty abstract base for content views bound to a BaseViewModel.
 */
using QuabeRia.Apps.Common.ViewModel;
using QuabeRia.Apps.Common.Views.Base;

namespace QuabeRia.Apps.Common.Views.Contacts
{
    public abstract class ButtonIconViewXaml : ModelBoundContentView<BaseViewModel>
    {
    }
}

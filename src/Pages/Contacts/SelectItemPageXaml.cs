/*
 * Abstract base that binds the item selection page to a plain BaseViewModel.
 */
using QuabeRia.Apps.Common.Pages.Base;
using QuabeRia.Apps.Common.ViewModel;

namespace QuabeRia.Apps.Common.Pages.Contacts
{
    public abstract class SelectItemPageXaml : ModelBoundContentPage<BaseViewModel>
    {
        protected SelectItemPageXaml() { }
    }
}

using Xamarin.Forms;

namespace QuabeRia.Apps.Common.ViewModel
{
    /// <summary>
    /// The single row of the contact details list. Its BindingContext is the view model, which
    /// ContactDetailsView unwraps.
    /// </summary>
    public class ContactDetailsItem : BindableObject
    {
        public ContactDetailsItem(ContactDetailsViewModel viewModel)
        {
            BindingContext = viewModel;
        }
    }
}

/*
 * Defines an asynchronous callback that takes a name and yields a string.
 */
using QuabeRia.Apps.Common.Pages.MailDetails;
using QuabeRia.Apps.Common.ViewModel.MailDetails;
using System.Threading.Tasks;
namespace QuabeRia.Apps.Common.Views
{
    public delegate Task<string> AttachementSelector(string name);
}

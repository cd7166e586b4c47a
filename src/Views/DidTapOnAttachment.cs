/*
 * Defines a callback that receives an attachment view together with its presentation model.
 */
using QuabeRia.Apps.Common.Pages.MailDetails;
using QuabeRia.Apps.Common.ViewModel.MailDetails;
namespace QuabeRia.Apps.Common.Views
{
    public delegate void DidTapOnAttachment(MailAttachmentView view, MailAttachmentPresentationModel model);
}

/*
 * Delegate types for mail changes. One takes a single MailModel for a read status change; the
 * others take a List of MailModel for added, updated and deleted mails.
 */
using QuabeRia.Apps.Common.Models;
using QuabeRia.Apps.Common.Services.User;

namespace QuabeRia.Apps.Common.Utils
{
    public delegate void ReadStatusChanged(MailModel mail);

    public delegate void DidAddEmails(System.Collections.Generic.List<MailModel> mails);

    public delegate void DidUpdateEmails(System.Collections.Generic.List<MailModel> mails);

    public delegate void DidDeleteEmails(System.Collections.Generic.List<MailModel> mails);
}

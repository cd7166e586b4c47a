using System;

namespace QuabeRia.Apps.Common.Models.MailRelated
{
    /// <summary>
    /// A mail attachment. Name may be empty; a null Type means it can be opened only in desktop
    /// Outlook. Inline attachments are referenced from the body by ContentId.
    /// </summary>
    [Serializable]
    public class MailAttachment
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public long Size { get; set; }
        public string Type { get; set; }
        public bool IsInline { get; set; }
        public string ContentId { get; set; }
    }
}

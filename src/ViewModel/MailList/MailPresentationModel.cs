/*
 * Holds the display state of one mail list row, copied from a MailModel in the constructor. Each
 * property raises PropertyChanged with its own name when set, so bound views refresh. The public
 * mail field keeps the source model, but later setter calls do not write back to it. IsUnread is
 * the inverse of the model's read flag, and Content is read back trimmed.
 */
using System;
using System.ComponentModel;
using QuabeRia.Apps.Common.Models;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common.ViewModel.MailList
{
    public class MailPresentationModel : INotifyPropertyChanged
    {
        /// <summary>
        /// The source model stays reachable here for code that needs more than the copied fields.
        /// </summary>
        public MailModel mail;

        private string _senderName;
        private bool _isPost;

        private string _subject;
        private DateTime _timestamp;
        private bool _isUnread;
        private bool _hasAttachments;
        private string _content;

        public event PropertyChangedEventHandler PropertyChanged;
        public virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged == null)
            {
                return;
            }

            PropertyChanged(
                this,
                new PropertyChangedEventArgs(propertyName));
        }


        /// <summary>
        /// All the setters run before anyone can subscribe, so these assignments raise no events.
        /// </summary>
        public MailPresentationModel(MailModel mail)
        {
            this.mail = mail;
            // A mail without a sender leaves SenderName null.
            if (mail.From != null)
            {
                SenderName = mail.From.Name;
            }
            Subject = mail.Subject;
            Timestamp = mail.SentAt;
            // The model stores a read flag, and the row shows the opposite.
            IsUnread = !mail.IsRead;
            Content = mail.Body;
            IsPost = mail.IsPost;

            HasAttachments = mail.HasAttachments;
        }

        public string SenderName
        {
            get
            {
                return _senderName;
            }
            set
            {
                _senderName = value;
                OnPropertyChanged("SenderName");
            }
        }

        public bool IsPost
        {
            get
            {
                return _isPost;
            }
            set
            {
                _isPost = value;
                OnPropertyChanged("IsPost");
            }
        }

        public string Subject
        {
            get
            {
                return _subject;
            }
            set
            {
                _subject = value;
                OnPropertyChanged("Subject");
            }
        }

        public DateTime Timestamp
        {
            get
            {
                return _timestamp;
            }
            set
            {
                _timestamp = value;
                OnPropertyChanged("Timestamp");
            }
        }

        public bool IsUnread
        {
            get
            {
                return _isUnread;
            }
            set
            {
                _isUnread = value;
                OnPropertyChanged("IsUnread");
            }
        }

        public bool HasAttachments
        {
            get
            {
                return _hasAttachments;
            }
            set
            {
                _hasAttachments = value;
                OnPropertyChanged("HasAttachments");
            }
        }

        public string Content
        {
            get
            {
                // Whitespace around the body is removed on each read. A null body reads as a
                // single space, not as null or an empty string.
                return _content?.Trim() ?? " ";
            }
            set
            {
                _content = value;
                OnPropertyChanged("Content");
            }
        }
    }

}

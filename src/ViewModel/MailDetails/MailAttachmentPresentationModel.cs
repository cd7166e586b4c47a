/*
 * Wraps one mail attachment for display, with a name, a readable size and a loading flag that each
 * raise PropertyChanged when set. The constructor copies the attachment's name and formats its
 * byte count once through BytesToString, so later changes to the attachment itself do not reach
 * these properties.
 */
using System;
using System.ComponentModel;
using QuabeRia.Apps.Common.Models.MailRelated;

namespace QuabeRia.Apps.Common.ViewModel.MailDetails
{
    public class MailAttachmentPresentationModel : INotifyPropertyChanged
    {
        public MailAttachment Attachment;

        private string _name;
        public string Name
        {
            get
            {
                // Null and empty names both read as "(No name)", while the stored field keeps the
                // original value.
                return string.IsNullOrEmpty(_name) ? "(No name)" : _name;
            }
            set
            {
                _name = value;
                OnPropertyChanged(nameof(Name));
            }
        }

        private string _size;
        public string Size
        {
            get
            {
                return _size;
            }
            set
            {
                _size = value;
                OnPropertyChanged(nameof(Size));
            }
        }

        private bool _isLoading;
        public bool IsLoading
        {
            get
            {
                return _isLoading;
            }
            set
            {
                _isLoading = value;
                OnPropertyChanged(nameof(IsLoading));
            }
        }

        #region Constructors
        public MailAttachmentPresentationModel(MailAttachment attachment)
        {
            Attachment = attachment;

            Name = attachment.Name;
            Size = BytesToString(attachment.Size);
        }
        #endregion Constructors

        private string BytesToString(long byteCount)
        {
            string[] suf = { "B", "KB", "MB", "GB", "TB", "PB", "EB" };

            // Zero is handled here because Math.Log(0) is negative infinity, which cannot index
            // the suffix table.
            if (byteCount == 0)
            {
                return "0" + suf[0];
            }

            long bytes = Math.Abs(byteCount);
            // place is the largest power of 1024 not above the count: 1536 bytes gives a log of
            // about 1.06 and a floor of 1, so num is 1.5 and the result is "1.5KB".
            int place = Convert.ToInt32(Math.Floor(Math.Log(bytes, 1024)));
            double num = Math.Round(bytes / Math.Pow(1024, place), 1);
            // The sign taken off by Math.Abs is put back here, so a negative count formats with a
            // leading minus.
            return (Math.Sign(byteCount) * num).ToString() + suf[place];
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Does nothing when no handler is subscribed, which is the case for every setter call made
        /// during construction.
        /// </summary>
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
    }
}

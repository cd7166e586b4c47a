/*
 * Holds the bindable state of one list row. Each setter stores the value and then raises
 * PropertyChanged with the property's name, even when the value is unchanged. Bound views
 * therefore refresh on every assignment, and subclasses can add derived properties that raise
 * their own notifications.
 */
using System.ComponentModel;

namespace QuabeRia.Apps.Common.Views
{
    /// <summary>
    /// A row of the settings and picker lists: a name or title, a value, the phrase shown on the
    /// right, a check mark and a bottom border.
    /// </summary>
    public class ItemList : INotifyPropertyChanged
    {
        private string _name;
        private string _title;
        private string _value;
        private string _formattedPhrase;
        private bool _isChecked = false;
        /// <summary>
        /// Rows start with a bottom border; DataItemList.CheckBorders turns it off for the last row
        /// of a list.
        /// </summary>
        private bool _isBottomBorder = true;

        public event PropertyChangedEventHandler PropertyChanged;

        public ItemList()
        {
        }

        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged("Name"); }
        }

        public string Title
        {
            get { return _title; }
            set { _title = value; OnPropertyChanged("Title"); }
        }

        public string Value
        {
            get { return _value; }
            set { _value = value; OnPropertyChanged("Value"); }
        }

        public string FormattedPhrase
        {
            get { return _formattedPhrase; }
            set { _formattedPhrase = value; OnPropertyChanged("FormattedPhrase"); }
        }

        public bool IsChecked
        {
            get { return _isChecked; }
            set { _isChecked = value; OnPropertyChanged("IsChecked"); }
        }

        public bool IsBottomBorder
        {
            get { return _isBottomBorder; }
            set { _isBottomBorder = value; OnPropertyChanged("IsBottomBorder"); }
        }

        /// <summary>
        /// Public and virtual, so subclasses such as DataItemList can announce derived properties
        /// like Icon and Photo that have no setter of their own.
        /// </summary>
        public virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}

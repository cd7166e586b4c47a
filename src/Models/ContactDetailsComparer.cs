/*
 * Sorts contacts by name according to SettingsApp.Settings.ContactSortOrder. Null contacts and
 * contacts without a name sort after all the others.
 */
using System.Collections.Generic;

namespace QuabeRia.Apps.Common.Models
{
    public class ContactDetailsComparer : IComparer<ContactDetails>
    {
        public int Compare(ContactDetails x, ContactDetails y)
        {
            // A null x goes after any non-null y, and a null y goes after any non-null x.
            if (x == null)
                return y == null ? 0 : 1;
            if (y == null)
                return -1;

            string displayxName = "";
            string displayyName = "";
            // FirstLast joins the names with no space, e.g. "Ann" and "Lee" give "AnnLee";
            // DisplayName is used only when both names are empty. For any other sort order, both
            // names stay "" and every pair compares as equal.
            if (SettingsApp.Settings.ContactSortOrder == ContactNameOrder.FirstLast)
            {
                displayxName = x.DisplayName;
                displayyName = y.DisplayName;
                if (!string.IsNullOrEmpty(x.FirstName) || !string.IsNullOrEmpty(x.LastName))
                    displayxName = x.FirstName + x.LastName;
                if (!string.IsNullOrEmpty(y.FirstName) || !string.IsNullOrEmpty(y.LastName))
                    displayyName = y.FirstName + y.LastName;
            }
            else if (SettingsApp.Settings.ContactSortOrder == ContactNameOrder.LastFirst)
            {
                // LastFirst works the same way with the order reversed, falling back to
                // DisplayNameReverse.
                displayxName = x.DisplayNameReverse;
                displayyName = y.DisplayNameReverse;
                if (!string.IsNullOrEmpty(x.FirstName) || !string.IsNullOrEmpty(x.LastName))
                    displayxName = x.LastName + x.FirstName;
                if (!string.IsNullOrEmpty(y.FirstName) || !string.IsNullOrEmpty(y.LastName))
                    displayyName = y.LastName + y.FirstName;
            }
            // Two contacts that both have no name compare as equal.
            if (string.IsNullOrEmpty(displayxName))
                return string.IsNullOrEmpty(displayyName) ? 0 : 1;
            if (string.IsNullOrEmpty(displayyName))
                return -1;

            // string.CompareTo uses the current culture, so the resulting order can differ between
            // locales.
            return displayxName.CompareTo(displayyName);
        }
    }
}

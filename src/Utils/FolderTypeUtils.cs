/*
 * Maps an Exchange folder type to the label and image file name shown for it. Appointment, Mail
 * and Contact each get their own values, and every other type falls back to a generic one.
 */
namespace QuabeRia.Apps.Common.Utils
{
    public class FolderTypeUtils
    {
        /// <summary>
        /// Returns display text: for example, Mail yields "View Messages" and any unlisted enum
        /// value yields "View Content".
        /// </summary>
        public static string GetViewContentText(Models.Enums.ExchangeFolderType exchangeViewType)
        {
            switch (exchangeViewType)
            {
                case Models.Enums.ExchangeFolderType.Appointment:
                    return "View Calendar";
                case Models.Enums.ExchangeFolderType.Mail:
                    return "View Messages";
                case Models.Enums.ExchangeFolderType.Contact:
                    return "View Contacts";
                default:
                    return "View Content";
            }
        }

        /// <summary>
        /// Returns a bare image file name, not a path; unlisted types, including out-of-range enum
        /// values, get "folder.png".
        /// </summary>
        public static string GetFolderIcon(Models.Enums.ExchangeFolderType exchangeViewType)
        {
            switch (exchangeViewType)
            {
                case Models.Enums.ExchangeFolderType.Appointment:
                    return "calendar.png";
                case Models.Enums.ExchangeFolderType.Mail:
                    return "folder_email_pf.png";
                case Models.Enums.ExchangeFolderType.Contact:
                    return "contact_folder.png";
                default:
                    return "folder.png";
            }
        }
    }
}

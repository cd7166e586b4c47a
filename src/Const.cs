/*
 * Holds the app's shared layout and style values. A few are compile-time strings and sizes. The
 * rest are instance properties for colors, fonts, thicknesses, sizes and image names, reached
 * through the lazily created _Const instance. Most properties are expression-bodied, so each read
 * builds a fresh value. Several are defined in terms of others, so changing one base value moves
 * every alias with it.
 */
using System;
using Xamarin.Forms;

namespace QuabeRia.Apps.Common
{
    public class Const
    {
        /// <summary>
        /// Creates the shared instance on first read and returns the same one afterwards; the
        /// public constructor still allows separate instances.
        /// </summary>
        public static Const _Const
        {
            get
            {
                if (_const == null)
                    _const = new Const();
                return _const;
            }
        }
        private static Const _const;

        public Const()
        {

        }

        /// <summary>
        /// A mutable instance field, unlike the neighbouring constants, so a value written here is
        /// seen by every later reader of _Const.
        /// </summary>
        public double INFO_PANEL_HEIGHT = 200;
        /// <summary>
        /// Compile-time constants: unlike the INFO_PANEL_HEIGHT field above, these cannot be
        /// changed at run time.
        /// </summary>
        public const double INFO_PANEL_HEIGHT_HIDDEN_PART_PX = 133;
        public const double INFO_PANEL_HEIGHT_COLLAPSED_PX = 68;

        public const string DATE_FORMAT = "MM/dd/yyyy";           //E.g. 12/25/2019
        /// <summary>
        /// T and Z are not format specifiers, so they are copied as literal characters. No offset
        /// conversion happens, and the Z is only accurate when the formatted DateTime is already
        /// UTC.
        /// </summary>
        public const string APPT_DAY_TIME_FORMAT = "yyyy-MM-ddTHH:mm:ssZ";

        public Color NAVIGATION_BAR_BACK_COLOR => Color.FromHex("#50C7B3");
        /// <summary>
        /// The year is read from the local clock on every access, so the text changes at a new year
        /// without a restart.
        /// </summary>
        public string APP_COPYRIGHT_TEXT => String.Format("© Sample Vendor Ltd {0}. All rights reserved.", DateTime.Now.Year.ToString());

        public Color APP_PANEL_BACK_COLOR => Color.FromHex("#32BEA6");
        public Color SIGNUP_ENTRY_TEXT_COLOR => Color.FromHex("#868686");
        public Color FOLDER_VIEW_CONTENT_BACKGROUND_COLOR => Color.FromHex("#32BDA6");
        public Color LISTVIEW_TEXT_FORMATTED_COLOR => Color.FromHex("#47B3A4");
        public Color APP_SEARCHBAR_BACK_COLOR => Color.FromHex("#5ACBB7");
        /// <summary>
        /// Aliases NAVIGATION_BAR_ITEM_COLOR, so the search bar text follows any change to the
        /// navigation bar items.
        /// </summary>
        public Color APP_SEARCHBAR_TEXT_COLOR => NAVIGATION_BAR_ITEM_COLOR;

        public Color DETAILS_FIELD_TITLE_COLOR => Color.FromHex("#32BEA6");

        public Color APP_WHITE_BACK_COLOR => Color.White;

        /// <summary>
        /// Derived from APP_WHITE_BACK_COLOR rather than set directly, as are the navigation title
        /// and profile value colors.
        /// </summary>
        public Color APP_PANEL_TEXT_COLOR => APP_WHITE_BACK_COLOR;

        public Color APP_COPYRIGHT_TEXT_COLOR => Color.FromHex("#B3B3B3");
        public double APP_COPYRIGHT_FONT_SIZE => 16;

        public Color APP_SECTION_INFO_BORDER_COLOR => Color.FromHex("#E1E1E1");
        public Color APP_BUTTON_FADE_BACK_COLOR => Color.FromHex("#e6e6e6");

        public double APP_BUTTON_ICON_HEIGHT => 50;
        public double APP_BUTTON_HEIGHT => 35;
        /// <summary>
        /// Reuses EDIT_CONTACT_SECTION_MARGIN, which is 15 on the right and 0 elsewhere.
        /// </summary>
        public Thickness APP_BUTTON_ICON_MARGIN_RIGHT => EDIT_CONTACT_SECTION_MARGIN;
        public Color APP_DELETE_LINK_COLOR => Color.FromHex("#E98E90");

        public Color APP_VIEW_BACKGROUND_COLOR => Color.FromHex("#F0F0F5");

        public Thickness APP_SECTION_INFO_BORDER_THICK => new Thickness(0, 1, 0, 0);

        public double APP_SMALL_FONT_SIZE => 14;
        public double APP_MIDDLE_FONT_SIZE => 16;
        public double APP_BIG_FONT_SIZE => 18;

        public double APP_PANEL_SECTION_HORIZONTAL_SHIFT => 15;
        /// <summary>
        /// Built from APP_PANEL_SECTION_HORIZONTAL_SHIFT: with 15 it gives left and right padding
        /// of 15 and none at top and bottom.
        /// </summary>
        public Thickness APP_PANEL_SECTION_HORIZONTAL_PADDING
            => new Thickness(APP_PANEL_SECTION_HORIZONTAL_SHIFT, 0, APP_PANEL_SECTION_HORIZONTAL_SHIFT, 0);

        public string NAVIGATION_BAR_FONT_NAME => "Lato-Regular";
        public double NAVIGATION_BAR_FONT_SIZE => 17;
        public Color NAVIGATION_BAR_TITLE_COLOR => APP_WHITE_BACK_COLOR;
        public Color NAVIGATION_BAR_ITEM_COLOR => Color.FromHex("#B6EBD6");

        public double APP_SEARCHBAR_HEIGHT => 55;

        public string PLACEHOLDER_CONTACT_DETAILS_IMAGE => "contact_details.png";
        public string CONTACT_IMAGE => "contact.png";
        public string NATIVE_SYNC_FOLDER_ICON => "ns_contact_list.png";
        public Color CONTACT_SEARCH_FIELD_TITLE_COLOR => Color.FromHex("#C0C0C0");
        public string CHECK_IMAGE => "check.png";

        public int LISTVIEW_ROW_HEIGHT => 54;
        public int LISTVIEW_ROW_HEIGHT_SEARCHED => 87;

        public int LISTVIEW_IMAGE_CELL_WIDTH => 37;
        public int LISTVIEW_IMAGE_CELL_HEIGHT => 45;

        public Color LISTVIEW_BACK_COLOR => Color.White;
        public Color LISTVIEW_BORDER_COLOR => Color.FromHex("#dfdee2");
        /// <summary>
        /// Selection uses the same color as the row border.
        /// </summary>
        public Color LISTVIEW_SELECT_BACK_COLOR => LISTVIEW_BORDER_COLOR;
        /// <summary>
        /// Only the top edge gets a width, 0.4 units.
        /// </summary>
        public Thickness LISTVIEW_BORDER_THICK => new Thickness(0, 0.4, 0, 0);
        public Color LISTVIEW_TEXT_COLOR => Color.FromHex("#737373");
        public Color LISTVIEW_TEXT_BLACK_COLOR => Color.FromHex("#333333");
        public Color APP_LIGHT_GRAY => Color.FromHex("#8c8c8c");

        public Color LISTVIEW_TEXT_COLOR_EX => Color.FromHex("#727272");
        /// <summary>
        /// Follows APP_BIG_FONT_SIZE, which is 18.
        /// </summary>
        public double LISTVIEW_FONT_SIZE => APP_BIG_FONT_SIZE;
        public string LISTVIEW_ARROW_DISCLOSURE_IMAGE => "arrowDisclosure.png";
        public string LISTVIEW_CONTACT_FOLDER_IMAGE => "contact_folder.png";
        public string LISTVIEW_LICENSE_IMAGE => "ns_license.png";
        public string LISTVIEW_WARNING_IMAGE => "warning.png";

        public Color PROFILE_LABEL_TEXT_COLOR => Color.FromHex("#B6EBD6");
        public Color PROFILE_VALUE_TEXT_COLOR => APP_WHITE_BACK_COLOR;

        public double PROFILE_BUTTON_FONT_SIZE => 17;

        public double PROFILE_LABEL_FONT_SIZE => 13;
        public double PROFILE_NAME_FONT_SIZE => APP_BIG_FONT_SIZE;

        public double SIGNUP_ENTRY_FONT_SIZE => 18;
        public Color SIGNUP_ENTRY_PLACEHOLDER_COLOR => Color.FromHex("#ADADAD");

        public Color ABOUTINFO_COMPANY_TEXT_COLOR => Color.FromHex("#737373");
        public double ABOUTINFO_COMPANY_FONT_SIZE => 17;

        /// <summary>
        /// A compile-time constant, so its text is copied into every caller when compiled.
        /// </summary>
        public const string MANUAL_SYNC_LIMITED_TEXT = "Your Organization has exceeded the limit of free QuabeRia Users. You will not be able to sync any new contact lists. Please contact your email administrator about implementing a centralized contact solution.";

        /// <summary>
        /// The single-value Thickness constructor applies the shift to all four sides, giving 15 on
        /// each.
        /// </summary>
        public Thickness INFO_PANEL_VIEW_PADDING => new Thickness(APP_PANEL_SECTION_HORIZONTAL_SHIFT);

        public Color INFO_PANEL_VIEW_CACHE_STATUS_COLOR => Color.White;
        public Color INFO_PANEL_VIEW_CACHE_RESULT_COLOR => Color.FromHex("#B3EED8");

        public Color DETAILS_NAME_COLOR => Color.FromHex("#737373");
        public Color DETAILS_NAME2_COLOR => Color.FromHex("#8C8C8C");
        public Color DETAILS_FIELD_VALUE_COLOR => Color.FromHex("#737373");
        public const string NoneValue = "None";
        public const string NeverValue = "Never";
        public const string EMPTY_FOLDER = "Empty folder";
        public Color DETAILS_NAME_AREA_BACK_COLOR => Color.FromHex("#FAFAFA");

        public Color FEEDBACK_BUTTON_TEXT_COLOR => Color.FromHex("#3BBD9B");
        public double FEEDBACK_BUTTON_FONT_SIZE => 17;

        public Color FEEDBACK_PARAM_TITLE_TEXT_COLOR => Color.FromHex("#818181");

        public Color APPOINT_DETAILS_TEXT_COLOR => Color.FromHex("#737373");

        public int EDIT_CONTACT_FIELD_NAME_HEIGHT => 50;
        public int EDIT_CONTACT_FIELD_EDIT_VIEW_HEIGHT => 52;
        public int EDIT_CONTACT_FIELD_EDITOR_VIEW_HEIGHT => 80;
        /// <summary>
        /// Both title colors are aliases: data fields use DETAILS_NAME2_COLOR and add fields use
        /// DETAILS_FIELD_TITLE_COLOR.
        /// </summary>
        public Color EDIT_CONTACT_DATAFIELD_TITLE_TEXT_COLOR => DETAILS_NAME2_COLOR;
        public Color EDIT_CONTACT_ADDFIELD_TITLE_TEXT_COLOR => DETAILS_FIELD_TITLE_COLOR;
        public Color EDIT_CONTACT_VALUE_TEXT_COLOR => Color.FromHex("#8a8a8a");

        public Thickness EDIT_CONTACT_SECTION_MARGIN => new Thickness(0, 0, 15, 0);
        public Thickness EDIT_CONTACT_SECTION_MARGIN_TOP => new Thickness(0, 20, 0, 0);
        public Thickness EDIT_CONTACT_SECTION_PADDING => new Thickness(10, 0, 0, 0);

        /// <summary>
        /// Plain string keys, kept as constants so every reader and writer of a stored entry spells
        /// the key the same way.
        /// </summary>
        public const string CachedUserKey = "CachedUser";
        public const string StoredContainerIdKey = "ContainerId";

        public double EDIT_CONTACT_VALUE_FONT_SIZE => APP_BIG_FONT_SIZE;
        public FontAttributes EDIT_CONTACT_VALUE_FONT_ATTRIBUTES => FontAttributes.Bold;
        /// <summary>
        /// Combines APP_BIG_FONT_SIZE with the bold attribute. It therefore matches
        /// EDIT_CONTACT_VALUE_FONT_SIZE and EDIT_CONTACT_VALUE_FONT_ATTRIBUTES while both follow
        /// the same base values.
        /// </summary>
        public Font EDIT_CONTACT_VALUE_FONT => Font.SystemFontOfSize(APP_BIG_FONT_SIZE, EDIT_CONTACT_VALUE_FONT_ATTRIBUTES);
        public int EDIT_CONTACT_ADDRESS_FIELD_WIDTH => 20;
        public int BUTTON_ROW_HEIGHT => 50;

        public Color EDIT_APPOINTMENT_PLACEHOLDER_COLOR => Color.FromHex("#C7C7CC");
        public Thickness EDIT_APPOINTMENT_SECTION_PADDING => new Thickness(10, 0, 0, 0);
        public Thickness EDIT_APPOINTMENT_INNER_SECTION_PADDING => new Thickness(0, 0, 10, 0);


        /// <summary>
        /// Tied to LISTVIEW_ROW_HEIGHT, so multi-value detail rows stay 54 high like list rows.
        /// </summary>
        public int DETAILS_MULTI_FIELD_HEIGHT => LISTVIEW_ROW_HEIGHT;

        public Color DETAILS_MULTI_FIELD_TITLE_COLOR => Color.Black;

        public Color DETAILS_MULTI_FIELD_LISTVALUE_COLOR => Color.FromHex("#8E8E93");

        public double SETTINGS_SECTION_NAME_HEIGHT => 50;
        public Thickness SETTINGS_SECTION_NAME_MARGIN => new Thickness(0, 20, 0, 0);
    }
}

/*
 * Pairs a page name with its view model.
 */
using QuabeRia.Apps.Common.Models.Enums;
using QuabeRia.Apps.Common.ViewModel;

namespace QuabeRia.Apps.Common.Models
{
    public class PageData
    {
        /// <summary>
        /// Sets only the name; ViewModel stays null until it is assigned.
        /// </summary>
        public PageData(PageName PageName)
        {
            this.PageName = PageName;
        }

        public PageName PageName { get; set; }

        public BaseViewModel ViewModel { get; set; }
    }
}

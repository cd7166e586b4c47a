using QuabeRia.Apps.Common.Pages;

namespace QuabeRia.Apps.Common.Models.Data
{
    /// <summary>
    /// What to delete of an appointment, and whether the request came from the edit page.
    /// </summary>
    public class DeleteData
    {
        public DeleteType DeleteType { get; set; }
        public bool IsEditPage { get; set; }
    }
}

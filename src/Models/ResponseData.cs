namespace QuabeRia.Apps.Common.Models
{
    /// <summary>
    /// Reply of createcontact: the new item's id, or an error text.
    /// </summary>
    public class ResponseData
    {
        public string ItemId { get; set; }
        public string ErrorMessage { get; set; }
    }
}

/*
 * Carries a feedback subject and message, with IsError marking it as an error.
 */
namespace QuabeRia.Apps.Common.Models
{
    public class Feedback
    {
        public string Subject { get; set; }

        public string Message { get; set; }

        public bool IsError { get; set; }
    }
}

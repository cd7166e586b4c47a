/*
 * Plain data holder for an action's name, title and disabled flag.
 */
namespace QuabeRia.Apps.Common.Pages.Interfaces
{
    public class DisplayAction
    {
        public string Name { get; set; }
        public string Title { get; set; }
        public bool IsDisabled { get; set; }
    }
}

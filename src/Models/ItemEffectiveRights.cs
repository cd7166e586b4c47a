/*
 * Holds edit and delete rights for an item.
 */
using System;

namespace QuabeRia.Apps.Common.Models
{
    [Serializable]
    public class ItemEffectiveRights
    {
        public bool CanEdit { get; set; }
        public bool CanDelete { get; set; }
    }

    /// <summary>
    /// Adds no members; it gives contact rights a separate type for ContactInfo.
    /// </summary>
    [Serializable]
    public class ContactEffectiveRights : ItemEffectiveRights
    {
    }
}

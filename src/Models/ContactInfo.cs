/*
 * Carries the basic identity, name, email, photo and rights data of a contact; ContactDetails
 * extends it.
 */
using System;

namespace QuabeRia.Apps.Common.Models
{
    [Serializable]
    public class ContactInfo
    {
        public string UniqueId { get; set; }

        public string DisplayName { get; set; }

        public string DisplayNameReverse { get; set; }

        public string Subject { get; set; }

        public string Email1 { get; set; }

        public bool HasPicture { get; set; }

        private string _contactPhoto = "";
        /// <summary>
        /// The getter never returns null: assigning null reads back as "".
        /// </summary>
        public string ContactPhoto
        {
            get => _contactPhoto ?? "";
            set => _contactPhoto = value;
        }

        public ContactEffectiveRights ContactEffectiveRights { get; set; }
    }
}

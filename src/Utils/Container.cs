/*
 * Holds a container's identifier, name and account type, and labels it by exact matches on Name.
 */
using System;

namespace QuabeRia.Apps.Common.Utils
{
    public class Container
    {
        public enum AccountType : long
        {
            CardDAV = 0,
            Exchange = 1,
            Local = 2,
            Other = 3
        }

        public string Identifier;
        public string Name;
        public AccountType Type;

        public bool IsICloud
        {
            get => (Name == "Card");
        }

        public bool IsLocal
        {
            // Decided by Name being null alone; Type is not consulted.
            get => (Name == null);
        }

        public bool IsGoogle
        {
            get => (Name == "Address Book");
        }

        /// <summary>
        /// Identifier is cut before any check, so it must be non-null with at least four characters
        /// even for Local or other names. Name "Card" with Identifier "ABCD1234" gives "iCloud
        /// (ABCD)".
        /// </summary>
        public string VerboseName()
        {
            string identifier = string.Format(" ({0})", Identifier.Substring(0,4));
            if (IsICloud)        return "iCloud" + identifier;
            if (IsGoogle)        return "Google" + identifier;
            if (IsLocal) return "Local";
            else                 return Name;
        }
    }
}

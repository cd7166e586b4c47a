/*
 * Holds one named detail entry whose value is either text with a title or an address; each
 * constructor sets a subset of properties and leaves the rest at their defaults.
 */
using System;

namespace QuabeRia.Apps.Common.Models
{
    [Serializable]
    public class DetailsField
    {
        public string Name { get; set; } = default;

        public string Title { get; set; } = default;

        public string Value { get; set; } = default;

        public AddressData ValueAddress { get; set; } = default;

        /// <summary>
        /// No constructor sets this, so it keeps its type's default unless assigned afterwards.
        /// </summary>
        public DetailsFieldType DetailsFieldType { get; set; } = default;

        public DetailsField() { }

        public DetailsField(string name,
            string title,
            string value)
        {
            Name = name;
            Title = title;
            Value = value;
        }

        public DetailsField(string name,
           string title)
        {
            Name = name;
            Title = title;
        }

        /// <summary>
        /// Address form: Title and Value stay null.
        /// </summary>
        public DetailsField(string name,
           AddressData address)
        {
            Name = name;
            ValueAddress = address;
        }

        public DetailsField(string name)
        {
            Name = name;
        }
    }
}

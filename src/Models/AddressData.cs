/*
 * Holds a postal address as five strings, tests whether any part is filled in, and formats it as
 * up to three lines of text.
 */
using System;
using System.Linq;

namespace QuabeRia.Apps.Common.Models
{
    [Serializable]
    public class AddressData
    {
        public string Street { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string Code { get; set; }
        public string Country { get; set; }

        /// <summary>
        /// True when at least one of the five parts has non-whitespace text; for example, only
        /// Country set gives true, and all five blank gives false.
        /// </summary>
        public bool IsData()
        {
            return !(string.IsNullOrWhiteSpace(Street) && string.IsNullOrWhiteSpace(City) && string.IsNullOrWhiteSpace(State) && string.IsNullOrWhiteSpace(Code)) || !string.IsNullOrWhiteSpace(Country);
        }

        public override string ToString()
        {
            string[] addressGroup = new string[]
            {
                Street, string.Join(" ", City, State, Code),
                Country
            };

            // Joins the street line, the space-joined city, state and code line, and the country
            // line with newlines, skipping any blank line; three null middle parts leave only
            // spaces, so that line is dropped.
            return string.Join(Environment.NewLine, addressGroup.Where(l => !string.IsNullOrWhiteSpace(l)));
        }
    }
}

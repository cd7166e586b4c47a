/*
 * Pairs one Windows time zone id with its IANA ids and a display name; the id list starts empty.
 */
using System.Collections.Generic;

namespace QuabeRia.Apps.Common {
    public class TzMapper {
        public string WindowsId { get; set; }
        public List<string> MappedIanaIds { get; set; }
        public string DisplayName { get; set; }

        public TzMapper() {
            MappedIanaIds = new List<string> { };
        }
    }
}

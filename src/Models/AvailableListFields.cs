/*
 * Groups DetailsField lists by category (main, phone, email, address and additional fields) plus a
 * FileAs mapping list; nothing here fills or checks them.
 */
using System;
using System.Collections.Generic;

namespace QuabeRia.Apps.Common.Models
{
    [Serializable]
    public class AvailableListFields
    {
        public List<DetailsField> MainFields { get; set; }
        public List<DetailsField> PhoneFields { get; set; }
        public List<DetailsField> EmailFields { get; set; }
        public List<DetailsField> AddressFields { get; set; }
        public List<DetailsField> AdditionalFields { get; set; }
        public List<DetailsField> FileAsMappingTypeList { get; set; }
    }
}

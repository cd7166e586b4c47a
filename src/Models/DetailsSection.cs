/*
 * Groups a contact's DetailsField list under one SectionType; ContactDetails matches sections by
 * this Type.
 */
using System;
using System.Collections.Generic;

namespace QuabeRia.Apps.Common.Models
{
    [Serializable]
    public class DetailsSection
    {
        public SectionType Type { get; set; }
        public IList<DetailsField> Fields { get; set; }
    }
}

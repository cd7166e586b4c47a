/*
 * Serializable contact section kinds, with Undefined as the default zero value.
 */
using System;

namespace QuabeRia.Apps.Common.Models
{
	[Serializable]
    public enum SectionType
	{
		Undefined,
		Addresses,
		Phones,
		Emails
	}
}

/*
 * Serializable value types that a details field can hold, with String as the default.
 */
using System;

namespace QuabeRia.Apps.Common.Models
{
	[Serializable]
    public enum DetailsFieldType
	{
		String,
		DateTime,
		Boolean,
		Int,
		Double
	}
}

/*
 * Serializable mailbox kinds, with Unknown as the default zero value.
 */
using System;

namespace QuabeRia.Apps.Common.Models.Enums
{
	[Serializable]
	public enum MailboxType
	{
		Unknown,
		OneOff,
		Mailbox,
		PublicFolder,
		PublicGroup,
		ContactGroup,
		Contact
	}
}

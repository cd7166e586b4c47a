/*
 * Serializable meeting responses. Unknown is the default, and the trailing comments give each
 * member's numeric value.
 */
using System;

namespace QuabeRia.Apps.Common.Models.Enums
{
	[Serializable]
	public enum MeetingResponseType
	{
		Unknown,      // 0 option
		Organizer,    // 1
		Tentative,    // 2
		Accept,       // 3
		Decline,      // 4
		NoResponseReceived // 5
	}
}

/*
 * Thrown by RealmRepository when no cached user exists to build a storage path.
 */
using System;

namespace QuabeRia.Apps.Common.Utils
{
	public class UserLoggedOutException : Exception
	{
		public UserLoggedOutException()
		{
		}
	}
}

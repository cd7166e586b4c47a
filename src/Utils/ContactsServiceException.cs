/*
 * Declares a messageless contact service exception and a subtype, so callers can catch the
 * specific update case or the base.
 */
using System;

namespace QuabeRia.Apps.Common.Utils
{
    public class ContactsServiceException : Exception
	{
        public ContactsServiceException()
		{
		}
    }

    public class UpdateNonExistentContactException : ContactsServiceException
	{
		public UpdateNonExistentContactException()
		{
		}
    }}

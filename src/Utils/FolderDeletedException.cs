/*
 * Exception type with only a parameterless constructor, carrying no message.
 */
using System;

namespace QuabeRia.Apps.Common.Utils
{
	public class FolderDeletedException : Exception
	{
		public FolderDeletedException() { }
	}
}

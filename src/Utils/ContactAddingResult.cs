/*
 * Pairs a contact identifier with a folder identifier as public fields.
 */
namespace QuabeRia.Apps.Common.Utils
{
	public class ContactAddingResult
    {
        public string ContactIdentifier;
        public string FolderIdentifier;
	}
}

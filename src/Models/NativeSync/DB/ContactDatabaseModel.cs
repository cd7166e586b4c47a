using Newtonsoft.Json;
using Realms;

namespace QuabeRia.Apps.Common.Models.NativeSync.DB
{
	/// <summary>
	/// A stored contact; the whole ContactDetails is kept as JSON so its sections and fields
	/// survive without list properties.
	/// </summary>
	public class ContactDatabaseModel : RealmObject
	{
		public string UniqueId { get; set; }

		public string Json { get; set; }

		public static ContactDatabaseModel FromDomain(ContactDetails contactDetails)
		{
			return new ContactDatabaseModel
			{
				UniqueId = contactDetails.UniqueId,
				Json = JsonConvert.SerializeObject(contactDetails)
			};
		}

		public ContactDetails ToDomain() => JsonConvert.DeserializeObject<ContactDetails>(Json);
	}
}

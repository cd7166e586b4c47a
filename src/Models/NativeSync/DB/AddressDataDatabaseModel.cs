/*
 * Copies the five address fields between the domain AddressData and its Realm record, one to one
 * in both directions.
 */
using Realms;

namespace QuabeRia.Apps.Common.Models.NativeSync.DB
{
	public class AddressDataDatabaseModel : RealmObject
	{
		public string Street { get; set; }

		public string City { get; set; }

		public string State { get; set; }

		public string Code { get; set; }

		public string Country { get; set; }

		public static AddressDataDatabaseModel FromDomain(AddressData addressData)
		{
			// addressData must not be null here; DetailsFieldDatabaseModel checks before calling.
			return new AddressDataDatabaseModel
			{
				Street = addressData.Street,
				City = addressData.City,
				State = addressData.State,
				Code = addressData.Code,
				Country = addressData.Country
			};
		}

		public AddressData ToDomain()
		{
			return new AddressData
			{
				Street = Street,
				City = City,
				State = State,
				Code = Code,
				Country = Country
			};
		}
	}
}

using PropertyChanged;
using Realms;
using System;
using System.Collections.Generic;
using System.Text;
using QuabeRia.Apps.Common.Utils;

namespace QuabeRia.Apps.Common.Models.NativeSync.DB
{
	public class DetailsFieldDatabaseModel : RealmObject
	{
		[DoNotNotify]
		public string Name { get; set; }

		[DoNotNotify]
		public string Title { get; set; }

		[DoNotNotify]
		public string Value { get; set; }

		[DoNotNotify]
		public AddressDataDatabaseModel ValueAddress { get; set; }

		/// <summary>
		/// Holds the DetailsFieldType enum as its integer value, so renumbering that enum changes
		/// what already stored rows mean.
		/// </summary>
		[DoNotNotify]
		public int DetailsFieldType { get; set; }

		public static DetailsFieldDatabaseModel FromDomain(DetailsField detailsField)
		{
			// A null ValueAddress stays null in both directions, while detailsField itself must be
			// non-null.
			return new DetailsFieldDatabaseModel
			{
				Name = detailsField.Name,

				Title = detailsField.Title,

				Value = detailsField.Value,

				ValueAddress = detailsField.ValueAddress != null
					? AddressDataDatabaseModel.FromDomain(detailsField.ValueAddress)
					: null,

				DetailsFieldType = (int)detailsField.DetailsFieldType
			};
		}

		public DetailsField ToDomain()
		{
			return new DetailsField
			{
				Name = Name,
				Title = Title,
				Value = Value,
				ValueAddress = ValueAddress?.ToDomain(),
				DetailsFieldType = (DetailsFieldType)DetailsFieldType
			};
		}
	}

	public class DetailsSectionDatabaseModel : RealmObject
	{
		[DoNotNotify]
		public int Type { get; set; }

		/// <summary>
		/// Realm owns this list once the object is stored, so it has no setter; it is filled by
		/// adding items to it.
		/// </summary>
		public IList<DetailsFieldDatabaseModel> Fields { get; } = new List<DetailsFieldDatabaseModel>();

		public static DetailsSectionDatabaseModel FromDomain(DetailsSection detailsSection)
		{
			var entity = new DetailsSectionDatabaseModel
			{
				Type = (int) detailsSection.Type
			};

			// A null Fields list is stored as an empty list, so null and empty cannot be told
			// apart after a round trip.
			if (detailsSection.Fields != null)
			{
				foreach (var field in detailsSection.Fields)
				{
					entity.Fields.Add(DetailsFieldDatabaseModel.FromDomain(field));
				}
			}

			return entity;
		}

		public DetailsSection ToDomain()
		{
			return new DetailsSection
			{
				Type = (SectionType) Type,
				Fields = Fields?.Convert(item => item.ToDomain())
			};
		}
	}

	public class ContactEffectiveRightsDatabaseModel : RealmObject
	{
		[DoNotNotify]
		public bool CanEdit { get; set; }

		[DoNotNotify]
		public bool CanDelete { get; set; }


		/// <summary>
		/// Only the two right flags are copied, and the argument must be non-null.
		/// </summary>
		public static ContactEffectiveRightsDatabaseModel FromDomain(ContactEffectiveRights contactEffectiveRights)
		{
			return new ContactEffectiveRightsDatabaseModel
			{
				CanEdit = contactEffectiveRights.CanEdit,
				CanDelete = contactEffectiveRights.CanDelete,
			};
		}

		public ContactEffectiveRights ToDomain()
		{
			return new ContactEffectiveRights
			{
				CanEdit = CanEdit,
				CanDelete = CanDelete,
			};
		}
	}
}

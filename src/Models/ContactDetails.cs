/*
 * Extends ContactInfo with name and work fields, a photo change, typed sections of fields and a
 * removed-field list. IsEqual compares two contacts field by field and section by section, and
 * IsEmpty tells whether anything was entered at all. GetSearchKeyValues builds a list of
 * "value_::_title" strings for search and keeps it in _searchKeyValues. Calls with isUpdate false
 * reuse that list, so it reflects the contact as of the last rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuabeRia.Apps.Common.Utils;

namespace QuabeRia.Apps.Common.Models
{
    [Serializable]
    public class ContactDetails : ContactInfo
    {
        public const string businessAddressKey = "businessAddress";
        public const string homeAddressKey = "homeAddress";
        public const string otherAddressKey = "otherAddress";
        public const string SEARCH_KEY_SEPARATOR = "_::_";
        /// <summary>
        /// Title paired with the display name, which is always the first search key when the name
        /// is not empty.
        /// </summary>
        public const string SEARCH_NAME_FIELD_TITLE = "nameField";

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Company { get; set; }
        public string JobTitle { get; set; }
        public string Department { get; set; }
        /// <summary>
        /// IsEqual treats null or empty and "None" here as the same value.
        /// </summary>
        public string FileAsFlag { get; set; }
        /// <summary>
        /// IsEqual compares this array with == on the reference, so two separate arrays holding the
        /// same bytes count as different.
        /// </summary>
        public byte[] PhotoChange { get; set; }

        public IList<DetailsSection> Sections { get; set; }
        /// <summary>
        /// Any entry here makes IsEqual return false and IsEmpty return false; IsEqual checks only
        /// this instance's list, not the other contact's.
        /// </summary>
        public IList<DetailsField> RemovedFields { get; set; }

        #region Sync properties
        /// <summary>
        /// Cache that GetSearchKeyValues fills and returns; it is replaced on each rebuild.
        /// </summary>
        List<string> _searchKeyValues = new List<string>();
        #endregion

        /// <summary>
        /// Both lists start empty, so Sections and RemovedFields are null only if a caller sets
        /// them to null.
        /// </summary>
        public ContactDetails()
        {
            Sections = new List<DetailsSection>();
            RemovedFields = new List<DetailsField>();
        }

        /// <summary>
        /// Compares the scalar fields first, then FileAsFlag, then sections. Each section is
        /// matched by Type, and its fields are matched by position. Any exception is logged and
        /// gives false.
        /// </summary>
        public bool IsEqual(ContactDetails compareDetails)
        {
            try
            {
                // A null contact is never equal.
                if (compareDetails == null)
                    return false;

                if (FirstName == compareDetails.FirstName &&
                    LastName == compareDetails.LastName &&
                    Company == compareDetails.Company &&
                    JobTitle == compareDetails.JobTitle &&
                    Department == compareDetails.Department &&
                    PhotoChange == compareDetails.PhotoChange &&
                    (RemovedFields == null || RemovedFields.Count == 0))
                {
                    // Example: "" against "None" and null against "None" are equal, while "None"
                    // against "Last" is not.
                    bool isFlagEqual = FileAsFlag == compareDetails.FileAsFlag;
                    if (!isFlagEqual)
                    {
                        isFlagEqual =
                            (String.IsNullOrEmpty(FileAsFlag) && compareDetails.FileAsFlag == "None") ||
                            (FileAsFlag == "None" && String.IsNullOrEmpty(compareDetails.FileAsFlag));
                        if (!isFlagEqual)
                            return false;
                    }

                    // Section counts must match, but the sections are matched by Type, not by
                    // position, so order does not matter at this level.
                    if (Sections != null && compareDetails.Sections != null && Sections.Count == compareDetails.Sections.Count)
                    {
                        for (int i = 0; i < Sections.Count; i++)
                        {
                            // Only fields that carry a Value or a ValueAddress take part; a null
                            // Fields list leaves sectionFields null, and that later yields false.
                            List<DetailsField> sectionFields = null;
                            if (Sections[i].Fields != null)
                                sectionFields = Sections[i].Fields.Where(k => !String.IsNullOrEmpty(k.Value) || k.ValueAddress != null).ToList();

                            // Takes the first section of the same Type on the other side; further
                            // sections of that Type there are never looked at.
                            var compareSection = compareDetails.Sections.Where(k => k.Type == Sections[i].Type).FirstOrDefault();
                            if (compareSection == null)
                                return false;

                            // The other side's fields are filtered the same way, so an empty field
                            // counts on neither side.
                            var compareFields = compareSection.Fields?.Where(k => !String.IsNullOrEmpty(k.Value) || k.ValueAddress != null).ToList();
                            // Fields are compared in order, so [mobile, home] against [home,
                            // mobile] is unequal because the names differ at index 0.
                            if (sectionFields != null && compareFields != null && sectionFields.Count == compareFields.Count)
                            {
                                for (int l = 0; l < sectionFields.Count; l++)
                                {
                                    var sectionField = sectionFields[l];
                                    var compareField = compareFields[l];
                                    if (sectionField.Name == compareField.Name)
                                    {
                                        if (sectionField.Value != compareField.Value)
                                            return false;
                                        else
                                        {
                                            // Addresses are compared part by part only when both
                                            // fields carry one; if only one side has an address,
                                            // equal Values are enough.
                                            if (sectionField.ValueAddress != null && compareField.ValueAddress != null)
                                            {
                                                if (sectionField.ValueAddress.Street != compareField.ValueAddress.Street ||
                                                    sectionField.ValueAddress.City != compareField.ValueAddress.City ||
                                                    sectionField.ValueAddress.State != compareField.ValueAddress.State ||
                                                    sectionField.ValueAddress.Code != compareField.ValueAddress.Code ||
                                                    sectionField.ValueAddress.Country != compareField.ValueAddress.Country)
                                                    return false;
                                            }
                                        }
                                    }
                                    else
                                        return false;
                                }
                            }
                            else
                            {
                                // A null field list on either side, or different counts after
                                // filtering, makes the contacts unequal.
                                if (sectionFields == null || compareFields == null)
                                    return false;

                                if (sectionFields != null && compareFields != null && sectionFields.Count != compareFields.Count)
                                    return false;
                            }
                        }
                    }
                    else
                    {
                        // Null Sections on either side gives false, even when both are null.
                        if (Sections == null || compareDetails.Sections == null)
                            return false;

                        if (Sections != null && compareDetails.Sections != null && Sections.Count != compareDetails.Sections.Count)
                            return false;
                    }

                    // Reached only when every section of this contact found a matching section
                    // with matching fields.
                    return true;
                }
                else
                    return false;
            }
            catch(Exception ex)
            {
                // Errors are logged and turned into "not equal" rather than passed up to the
                // caller.
                Utils.Log.Error(ex, false);
                return false;
            }
        }

        /// <summary>
        /// True only when all five name and work strings are empty, there are no photo bytes, no
        /// removed fields, and Sections is null or empty; a section holding only empty fields still
        /// makes the contact non-empty, and Email1 and DisplayName are not checked.
        /// </summary>
        public bool IsEmpty()
        {
            if (String.IsNullOrEmpty(FirstName) && String.IsNullOrEmpty(LastName) && String.IsNullOrEmpty(Company) &&
                String.IsNullOrEmpty(JobTitle) && String.IsNullOrEmpty(Department) && 
                    (PhotoChange == null || PhotoChange.Length == 0) && (RemovedFields == null || RemovedFields.Count == 0))
            {
                if (Sections == null || Sections.Count == 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Keys are added in a fixed order: display name, Email1, the Emails section, the Phones
        /// section, company, job title, department, then all other sections. An exception stops the
        /// build and returns the keys gathered so far.
        /// </summary>
        public List<string> GetSearchKeyValues(bool isUpdate = true)
        {
            // A cached list that is empty is rebuilt even when isUpdate is false.
            if (!isUpdate && _searchKeyValues != null && _searchKeyValues.Count > 0)
                return _searchKeyValues;

            _searchKeyValues = new List<string>();
            try
            {
                // The name comes from SettingsApp.GetContactName, so its form depends on that
                // method.
                string displayName = SettingsApp.GetContactName(this);
                if (!String.IsNullOrEmpty(displayName))
                    _searchKeyValues.Add(displayName + SEARCH_KEY_SEPARATOR + SEARCH_NAME_FIELD_TITLE);
                if (!String.IsNullOrEmpty(Email1))
                    _searchKeyValues.Add(Email1 + SEARCH_KEY_SEPARATOR + "email");

                // emails/phones
                if (Sections != null)
                {
                    // Only the first Emails section and the first Phones section are used; any
                    // other sections of these types are also excluded from the later loop, so they
                    // are never indexed.
                    List<DetailsSection> emailPhoneSections = new List<DetailsSection>();
                    var emailsSection = Sections.Where(x => x.Type == SectionType.Emails).FirstOrDefault();
                    if (emailsSection != null)
                        emailPhoneSections.Add(emailsSection);
                    var phonesSection = Sections.Where(x => x.Type == SectionType.Phones).FirstOrDefault();
                    if (phonesSection != null)
                        emailPhoneSections.Add(phonesSection);

                    foreach (var section in emailPhoneSections)
                    {
                        // Null sections, null field lists and null fields are skipped so that one
                        // gap does not abort the whole build.
                        if (section == null || section.Fields == null) continue;

                        foreach (var item in section.Fields)
                        {
                            if (item == null) continue;

                            // The key tag is the field Title, or its Name when the Title is empty.
                            var fieldName = (!string.IsNullOrEmpty(item.Title)) ? item.Title : item.Name;
                            // Skips the email1 field when Email1 has already been added as the
                            // "email" key, so the same address is not added twice.
                            if (fieldName == "email1" && !String.IsNullOrEmpty(Email1))
                                continue;

                            // A value already stored, under any title, is not added again.
                            if (!string.IsNullOrEmpty(item.Value) && !_searchKeyValues.Any(k => k.StartsWith(item.Value + SEARCH_KEY_SEPARATOR, StringComparison.Ordinal)))
                            {
                                _searchKeyValues.Add(item.Value + SEARCH_KEY_SEPARATOR + fieldName);
                            }
                            else if (item.ValueAddress != null)
                            {
                                // Address keys use the multi-line AddressData.ToString and are
                                // added without the duplicate check; a field whose Value is a
                                // duplicate but which also has an address ends up here.
                                _searchKeyValues.Add(item.ValueAddress.ToString() + SEARCH_KEY_SEPARATOR + fieldName);
                            }
                        }
                    }
                }

                // job/company
                if (!string.IsNullOrEmpty(Company))
                    _searchKeyValues.Add(Company + SEARCH_KEY_SEPARATOR + "company");
                // Company, job title and department are added without a duplicate check; later
                // fields with the same value are still skipped by the prefix test.
                if (!string.IsNullOrEmpty(JobTitle))
                    _searchKeyValues.Add(JobTitle + SEARCH_KEY_SEPARATOR + "job");
                if (!string.IsNullOrEmpty(Department))
                    _searchKeyValues.Add(Department + SEARCH_KEY_SEPARATOR + "department");

                // rest sections
                if (Sections != null)
                {
                    var restSections = Sections.Where(x => x.Type != SectionType.Emails && x.Type != SectionType.Phones).ToList();
                    foreach (var section in restSections)
                    {
                        if (section == null || section.Fields == null) continue;

                        foreach (var item in section.Fields)
                        {
                            if (item == null) continue;

                            var fieldName = (!string.IsNullOrEmpty(item.Title)) ? item.Title : item.Name;
                            // The prefix test includes the separator, so the value "555" does not
                            // match an existing key "5551_::_mobile".
                            if (!string.IsNullOrEmpty(item.Value) && !_searchKeyValues.Any(k => k.StartsWith(item.Value + SEARCH_KEY_SEPARATOR, StringComparison.Ordinal)))
                            {
                                _searchKeyValues.Add(item.Value + SEARCH_KEY_SEPARATOR + fieldName);
                            }
                            else if (item.ValueAddress != null)
                            {
                                _searchKeyValues.Add(item.ValueAddress.ToString() + SEARCH_KEY_SEPARATOR + fieldName);
                            }
                        }
                    }
                }
            }
            catch { }

            // Returns the cached list itself, so changes made by a caller also change the cache.
            return _searchKeyValues;
        }
    }
}

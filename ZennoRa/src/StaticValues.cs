/*
 * Holds two plain data records: a contact read from an address book and an attendee of an expense.
 * ContactDetail keeps its companies, addresses and e-mails in private lists, and its index lookups
 * return an empty string for an index past the end instead of throwing. DisplayName is only built
 * from the name parts when the three-name constructor or SetDisplayName runs. AttendeeDetail
 * applies the same length cut in its constructor and in its Name and Company setters, so every
 * path that stores those values keeps them within the limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ZennoRa
{
    /// <summary>
    /// Contact data from an address book; the lists are copied when they are set.
    /// </summary>
    public class ContactDetail
    {
        List<string> companyList = new List<string>();
        List<string> addressList = new List<string>();
        List<string> emailList = new List<string>();

        /// <summary>
        /// DisplayName is not set here and stays null until SetDisplayName is called.
        /// </summary>
        public ContactDetail()
        {
            FirstName = string.Empty;
            MiddleName = string.Empty;
            LastName = string.Empty;
            Phone = string.Empty;
            Id = Guid.NewGuid();
        }

        public ContactDetail(string firstName, string middelName, string lastName)
        {
            FirstName = firstName;
            MiddleName = middelName;
            LastName = lastName;
            Phone = string.Empty;
            Id = Guid.NewGuid();

            SetDisplayName(FirstName, MiddleName, LastName);
        }

        public void SetDisplayName(string firstName, string middleName, string lastName)
        {
            // Example: "Ann", "", "Lee" joins to "Ann  Lee", and the replace step gives "Ann Lee".
            // With first and middle both empty, "  Lee" is trimmed to "Lee" before any replace
            // runs.
            string name = firstName + " " + middleName + " " + lastName;
            name = name.Trim();
            // Collapses the gaps left by empty name parts.
            name = name.Replace("   ", " ").Replace("  ", " ");
            DisplayName = name;
        }

        /// <summary>
        /// The address text is ";"-separated; this joins parts 0, 3 and 5. Text with fewer than six
        /// parts is returned unchanged.
        /// </summary>
        public string AddressShort(int index)
        {
            // An index at or past the count gives an empty string rather than an out-of-range
            // exception.
            if (index >= addressList.Count())
                return string.Empty;

            var add = addressList[index];
            string[] delimiters = { ";" };
            var segments = add.Split(delimiters, StringSplitOptions.None);
            if (segments.Count() < 6)
                return add;

            // When the six leading parts are all empty, the result is empty, whatever the later
            // parts hold.
            if((string.IsNullOrEmpty(segments[0])) && (string.IsNullOrEmpty(segments[1])) && (string.IsNullOrEmpty(segments[2])) && (string.IsNullOrEmpty(segments[3])) && (string.IsNullOrEmpty(segments[4])) && (string.IsNullOrEmpty(segments[5])))
                return string.Empty;

            char[] splitArray = { ',' };
            // Example: "Main St;x;y;Springfield;z;US" gives "Main St, Springfield, US". If part 3
            // is empty, "Main St, , US" becomes "Main St, US".
            var address = segments[0] + ", " + segments[3] + ", " + segments[5];

            // Removes the separators left behind when a middle part is empty.
            address = address.Replace(", , ", ", ");
            address = address.Trim();
            // Strips separators left at either end when part 0 or part 5 is empty. For example, ",
            // Springfield, US" loses its leading comma and then the space, giving "Springfield,
            // US".
            address = address.Trim(splitArray).Trim();
            return address;
        }

        public string Company(int index)
        {
            if (index >= companyList.Count())
                return string.Empty;
            return companyList[index];
        }

        public string Email(int index)
        {
            if (index >= emailList.Count())
                return string.Empty;
            return emailList[index];
        }

        public IList<string> AddressList
        {
            get { return addressList; }
            // The setter stores a new list built from the value, so later changes to the caller's
            // list do not reach this contact. The getter, however, hands out the stored list
            // itself.
            set { addressList = value.ToList<string>(); }
        }

        public IList<string> CompanyList
        {
            get { return companyList; }
            set { companyList = value.ToList<string>(); }
        }

        public string DisplayName { get; set; }

        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }

        public IList<string> EmailList
        {
            get { return emailList; }
            set { emailList = value.ToList<string>(); }
        }

        public string Phone { get; set; }
        public Guid Id { get; set; }
    }

    /// <summary>
    /// An attendee of an expense; name and company are cut to DataStructure.AttendeeDataLength
    /// characters.
    /// </summary>
    public class AttendeeDetail
    {
        Guid id;                  // reference to attendee
        int type;                 // Employee, Guest
        string name = string.Empty;               // name
        string company = string.Empty;            //company relation
        string email = string.Empty;              //e-mail
        string address = string.Empty;            //address
        string phone = string.Empty;              //phone

        /// <summary>
        /// Email, address and phone stay empty; they can only be set through properties.
        /// </summary>
        public AttendeeDetail(Guid id, string name, string company, int type = AttendeeType.Employee)
        {
            // Remove keeps the first AttendeeDataLength characters and drops the rest. A null name
            // or company is stored as null, because the length check is skipped.
            this.name = (name != null && name.Length > DataStructure.AttendeeDataLength) ? name.Remove(DataStructure.AttendeeDataLength) : name;
            this.company = (company != null && company.Length > DataStructure.AttendeeDataLength) ? company.Remove(DataStructure.AttendeeDataLength) : company;
            this.type = type;
            this.id = id;
        }
        public Guid Id
        {
            get { return this.id; }
            set { this.id = value; }
        }


        public string Name
        {
            get { return this.name; }
            // Uses the same cut as the constructor, so text assigned after construction is also
            // kept within AttendeeDataLength.
            set { this.name = (value != null && value.Length > DataStructure.AttendeeDataLength) ? value.Remove(DataStructure.AttendeeDataLength) : value; }
        }

        public string Company
        {
            get { return this.company; }
            set { this.company = (value != null && value.Length > DataStructure.AttendeeDataLength) ? value.Remove(DataStructure.AttendeeDataLength) : value; }
        }

        public string Email
        {
            get { return this.email; }
            set { this.email = value; }
        }

        public string Address
        {
            get { return this.address; }
            set { this.address = value; }
        }

        public int Type
        {
            get { return this.type; }
            set { this.type = value; }
        }
    }

}

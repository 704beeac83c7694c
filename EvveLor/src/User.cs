/*
 * Models a directory user as an LdapObject carrying a SID, an account name and profile fields,
 * built either from a string-keyed stored record or from an LDAP search result entry. Both
 * factories feed the same constructor, which only stores the values it is given. Equals follows
 * the base LdapObject identity, while ExactlyEquals compares every field, so callers can spot a
 * user with the same identity whose attributes changed. ToString prints the base description
 * followed by one labelled line per field.
 */
using Welnevik;
using Welnevik.DistinguishedNameParser;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Principal;

namespace EvveLor
{
    public class User : LdapObject
    {
        public string Sid { get; private set; }
        public string Username { get; private set; }
        public string DisplayName { get; private set; }
        public string Email { get; private set; }
        public string PhoneNumber { get; private set; }
        public string Office { get; private set; }
        public string Country { get; private set; }
        public string City { get; private set; }
        public string Title { get; private set; }
        public string Department { get; private set; }
        public string Company { get; private set; }
        public string Manager { get; private set; }
        public string EmployeeId { get; private set; }

        public User(
            DistinguishedName dn,
            string guid,
            string parentGuid,
            string sid,
            string username,
            string displayName,
            string email,
            string phoneNumber,
            string office,
            string country,
            string city,
            string title,
            string department,
            string company,
            string manager,
            string employeeId) : base(dn, guid, parentGuid)
        {
            Sid = sid;
            Username = username;
            DisplayName = displayName;
            Email = email;
            PhoneNumber = phoneNumber;
            Office = office;
            Country = country;
            City = city;
            Title = title;
            Department = department;
            Company = company;
            Manager = manager;
            EmployeeId = employeeId;
        }

        /// <summary>
        /// Builds a user from a stored record keyed by column-style names such as parent_guid and
        /// display_name. Every key is read through the indexer without a check, so a missing key is
        /// not handled here; only a DN that fails to parse is tolerated.
        /// </summary>
        public static User FromRecord(IDictionary<string, string> record, ILogger logger)
        {
            // This is the fallback DN, kept when parsing the stored string throws FormatException.
            var dn = DistinguishedName.Empty;
            try
            {
                dn = DistinguishedName.Parse(record["dn"]);
            }
            catch (FormatException)
            {
                // Logs to file and console only, not the database, then goes on building the user
                // with the empty DN.
                logger.Warning($"User record with GUID {record["guid"]} has invalid DN {record["dn"]}. Setting DN to the empty string.", LogSink.File | LogSink.Console);
            }
            return new User(
                dn,
                record["guid"],
                record["parent_guid"],
                record["sid"],
                record["username"],
                record["display_name"],
                record["email"],
                record["phone_number"],
                record["office"],
                record["country"],
                record["city"],
                record["title"],
                record["department"],
                record["company"],
                record["manager"],
                record["employee_id"]);
        }

        /// <summary>
        /// Builds a user from an LDAP result. DN, GUID and parent GUID come from the shared base
        /// helper, objectSID and sAMAccountName are required, and every other attribute becomes an
        /// empty string when it is absent.
        /// </summary>
        public static User FromSearchResultEntry(SearchResultEntry entry)
        {
            GetRequiredSearchResultEntryAttributes(
                entry, out DistinguishedName dn, out string guid,
                out string parentGuid);
            // objectSID arrives as binary; SecurityIdentifier reads it from offset 0, and ToString
            // gives the usual S-1-… text form that is stored in Sid.
            var sid = new SecurityIdentifier(
                GetRequiredAttribute<byte[]>(entry, "objectSID"), 0).ToString();
            var username = GetRequiredAttribute<string>(entry, "sAMAccountName");
            var displayName = GetOptionalAttributeOrDefault<string>(entry, "displayName", "");
            var email = GetOptionalAttributeOrDefault<string>(entry, "mail", "");
            var phoneNumber = GetOptionalAttributeOrDefault<string>(entry, "telephoneNumber", "");
            var office = GetOptionalAttributeOrDefault<string>(entry, "physicalDeliveryOfficeName", "");
            // c and l are the LDAP country and locality attributes.
            var country = GetOptionalAttributeOrDefault<string>(entry, "c", "");
            var city = GetOptionalAttributeOrDefault<string>(entry, "l", "");
            var title = GetOptionalAttributeOrDefault<string>(entry, "title", "");
            var department = GetOptionalAttributeOrDefault<string>(entry, "department", "");
            var company = GetOptionalAttributeOrDefault<string>(entry, "company", "");
            var manager = GetOptionalAttributeOrDefault<string>(entry, "manager", "");
            // manager holds the manager's DN, and only the value of the first attribute of its
            // first RDN is kept, so CN=Manager One,OU=Staff,DC=example,DC=com becomes Manager One.
            // An empty value skips parsing.
            if (manager != "")
            {
                try
                {
                    manager = DistinguishedName.Parse(manager).Rdns[0].Attributes.First().Value.ToString();
                }
                catch (FormatException)
                {
                    // use the string as given (should probably never happen)
                }
            }
            var employeeId = GetOptionalAttributeOrDefault<string>(entry, "employeeID", "");
            return new User(
                dn,
                guid,
                parentGuid,
                sid,
                username,
                displayName,
                email,
                phoneNumber,
                office,
                country,
                city,
                title,
                department,
                company,
                manager,
                employeeId);
        }

        /// <summary>
        /// A non-User argument is passed on as null to the LdapObject-typed Equals, so the
        /// comparison rests on the base identity and not on the profile fields.
        /// </summary>
        public override bool Equals(object obj)
        {
            var user = obj as User;

            return Equals(user as LdapObject);
        }

        /// <summary>
        /// Compares the DN and every stored field with ordinal, case-sensitive string equality. It
        /// returns false for two copies of the same directory object whose attributes differ, and
        /// false for a null argument.
        /// </summary>
        public bool ExactlyEquals(User other)
        {
            return (other != null) &&
                Dn.Equals(other.Dn) &&
                Guid == other.Guid &&
                ParentGuid == other.ParentGuid &&
                Sid == other.Sid &&
                Username == other.Username &&
                DisplayName == other.DisplayName &&
                Email == other.Email &&
                PhoneNumber == other.PhoneNumber &&
                Office == other.Office &&
                Country == other.Country &&
                City == other.City &&
                Title == other.Title &&
                Department == other.Department &&
                Company == other.Company &&
                Manager == other.Manager &&
                EmployeeId == other.EmployeeId;
        }

        /// <summary>
        /// Hashes as LdapObject does, the GUID only, since Equals compares only the base
        /// identity; the other fields are left to ExactlyEquals.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            // Puts the base description first, then one labelled line per field, joined with \n
            // rather than the platform newline.
            var description = string.Join(
                "\n",
                base.ToString(),
                "SID: " + Sid,
                "Name: " + Username,
                "Display name: " + DisplayName,
                "Email: " + Email,
                "Phone: " + PhoneNumber,
                "Office: " + Office,
                "Country: " + Country,
                "City " + City,
                "Title: " + Title,
                "Department: " + Department,
                "Company: " + Company,
                "Manager: " + Manager,
                "Employee ID: " + EmployeeId
            );
            return description;
        }
    }
}

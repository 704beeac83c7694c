/*
 * Holds one directory computer's descriptive attributes and builds it from either of two sources:
 * a flat string record keyed by column names, or an LDAP search result entry whose attributes are
 * read, normalised and parsed. Both factories end in the same constructor, which hands the DN and
 * GUIDs to LdapObject and stores the rest in properties that only the constructor sets. ExactMatch
 * compares every stored field, while GetHashCode uses the GUID alone. As a result, an updated copy
 * of the same object hashes the same but fails ExactMatch. ToString prints the base object's text
 * followed by one labelled line per field.
 */
using Welnevik.DistinguishedNameParser;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace EvveLor
{
    public class Computer : LdapObject
    {

        public string Name { get; private set; } = string.Empty;
        public string Country { get; private set; } = string.Empty;
        public string City { get; private set; } = string.Empty;
        public string Office { get; private set; } = string.Empty;
        public string Owner { get; private set; } = string.Empty;
        public string SamName { get; private set; } = string.Empty;
        public string DnsHostName { get; private set; } = string.Empty;
        public string Os { get; private set; } = "Unknown";
        public string OsServicePack { get; private set; } = string.Empty;
        public string NetworkAddressIPv4 { get; private set; } = string.Empty;
        public string NetworkAddressIPv6 { get; private set; } = string.Empty;


        public Computer(string name, DistinguishedName dn, string guid, string parentGuid, string country,
            string city, string office, string owner, string samName, string dnshostname, string os,
            string osServicePack, string ipv4Address, string ipv6Address)
            : base(dn, guid, parentGuid)
        {
            Name = name;
            Country = country;
            City = city;
            Office = office;
            Owner = owner;
            SamName = samName;
            DnsHostName = dnshostname;
            Os = os;
            OsServicePack = osServicePack;
            NetworkAddressIPv4 = ipv4Address;
            NetworkAddressIPv6 = ipv6Address;
        }

        public override int GetHashCode()
        {
            // https://stackoverflow.com/a/263416
            int hash = 17;
            unchecked
            {
                // Only the GUID feeds the hash: 17 * 23 plus the GUID's hash code, wrapping
                // silently on overflow inside unchecked. A null GUID gives 391.
                hash = hash * 23 + (Guid != null ? Guid.GetHashCode() : 0);
            }
            return hash;
        }

        /// <summary>
        /// Checks equality field by field over all fourteen values. Strings are compared with ==
        /// (ordinal, case-sensitive) and the DN with its own Equals. A null argument returns false
        /// and the same reference returns true without comparing fields.
        /// </summary>
        public bool ExactMatch(Computer other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            bool guidsEqual        = Guid == other.Guid;
            bool parentGuidsEqual  = ParentGuid == other.ParentGuid;
            bool namesEqual        = Name == other.Name;
            bool samNamesEqual     = SamName == other.SamName;
            bool dnsEqual          = Dn.Equals(other.Dn);
            bool dnsHostNameEqual  = DnsHostName == other.DnsHostName;
            bool osEqual           = Os == other.Os;
            bool osServicePackEqual= OsServicePack == other.OsServicePack;
            bool countryEqual      = Country == other.Country;
            bool cityEqual         = City == other.City;
            bool officeEqual       = Office == other.Office;
            bool ownerEqual        = Owner == other.Owner;
            bool ipv4Equal         = NetworkAddressIPv4 == other.NetworkAddressIPv4;
            bool ipv6Equal         = NetworkAddressIPv6 == other.NetworkAddressIPv6;

            bool result = guidsEqual && parentGuidsEqual && namesEqual && samNamesEqual && dnsEqual && dnsHostNameEqual && osEqual &&
                         osServicePackEqual && ipv4Equal && ipv6Equal && countryEqual && cityEqual && officeEqual && ownerEqual;
            return result;
        }

        public override string ToString()
        {
            // Fields appear in a fixed order, one per line joined by \n, after the base object's
            // text. Empty fields still print their label.
            string result = string.Join(
                "\n",
                new string[]
                {
                    base.ToString(),
                    $"Name: {Name}",
                    $"Country: {Country}",
                    $"City: {City}",
                    $"Office: {Office}",
                    $"Owner: {Owner}",
                    $"SamName: {SamName}",
                    $"DnsHostName: {DnsHostName}",
                    $"Os: {Os}",
                    $"OsServicePack: {OsServicePack}",
                    $"NetworkAddressIPv4: {NetworkAddressIPv4}",
                    $"NetworkAddressIPv6: {NetworkAddressIPv6}"
                }
            );
            return result;
        }

        /// <summary>
        /// Every listed key must be present, or the Dictionary indexer throws KeyNotFoundException.
        /// Only the DN is parsed and every other value is copied as stored. An unparseable DN is
        /// logged to file and console, and the computer keeps DistinguishedName.Empty instead of
        /// failing.
        /// </summary>
        public static Computer FromRecord(Dictionary<string, string> record, ILogger logger)
        {
            DistinguishedName dn = DistinguishedName.Empty;
            try
            {
                dn = DistinguishedName.Parse(record["dn"]);
            }
            catch (FormatException)
            {
                logger.Warning("Computer record with GUID " + record["guid"] + " has invalid DN " + record["dn"] + ". Setting DN to the empty string.", LogSink.File | LogSink.Console);
            }
            string guid = record["guid"];
            string name = record["host"];
            string country = record["country"];
            string city = record["city"];
            string office = record["office"];
            string owner = record["owner"];
            string samName = record["samaccountname"];
            string dnshostname = record["dnshostname"];
            string parentGuid = record["parent_guid"];
            string os = record["os_version"];
            string servicePack = record["os_servicepack"];
            string ipAddress = record["ip_addr"];
            string ipv6 = record["ipv6_addr"];

            Computer result = new Computer(name, dn, guid, parentGuid, country, city, office, owner, samName,
                dnshostname, os, servicePack, ipAddress, ipv6);

            return result;
        }

        /// <summary>
        /// Reads the required DN and GUIDs through the base helpers. Optional attributes default to
        /// empty strings, and owner, OS and addresses are normalised before the constructor is
        /// called.
        /// </summary>
        public static Computer FromSearchResultEntry(SearchResultEntry entry)
        {
            DistinguishedName dn;
            string guid, parentGuid;
            GetRequiredSearchResultEntryAttributes(entry, out dn, out guid, out parentGuid);

            string name = GetRequiredAttribute<string>(entry, "name");
            // A present but empty name is rejected with KeyNotFoundException, the same exception
            // type a missing attribute produces.
            if (name == "") throw new KeyNotFoundException("name attribute was present but empty");
            string samName = GetOptionalAttributeOrDefault<string>(entry, "sAMAccountName", "");
            string dnsHostName = "";
            if (entry.Attributes.Contains("dNSHostName"))
            {
                DirectoryAttribute attr = entry.Attributes["dNSHostName"];
                object[] values = new object[attr.Count];
                attr.CopyTo(values, 0);
                // dNSHostName is read as raw bytes and decoded as ASCII; only the first value is
                // used, and an attribute with no values would throw on values[0].
                dnsHostName = Encoding.ASCII.GetString((byte[]) values[0]);
            }
            string country = GetOptionalAttributeOrDefault<string>(entry, "c", "");
            string city = GetOptionalAttributeOrDefault<string>(entry, "l", "");
            // An entry without physicalDeliveryOfficeName gets an empty office.
            string office = GetOptionalAttributeOrDefault<string>(entry, "physicalDeliveryOfficeName", "");
            string owner = GetOptionalAttributeOrDefault<string>(entry, "managedBy", "");
            // managedBy holds a DN, and only the value of its first RDN's first attribute is kept,
            // with backslashes removed. For a DN whose first RDN is CN=Print Server, the owner
            // becomes Print Server. If the DN fails to parse, the raw managedBy text is kept as
            // the owner.
            if (owner != "")
            {
                try
                {
                    owner = DistinguishedName.Parse(owner).Rdns[0].Attributes.First().Value.ToString().Replace("\\","");
                }
                catch (FormatException)
                {
                }
            }
            string os = GetOptionalAttributeOrDefault<string>(entry, "operatingSystem", "");
            // Windows names get a prefix, so Windows 10 Pro becomes Microsoft Windows 10 Pro.
            // Names starting with Mac in any case get the first operatingSystemVersion value
            // appended after a space. A missing operatingSystem gives an empty string rather than
            // the property's Unknown default.
            if (os.StartsWith("Windows "))
            {
                os = "Microsoft " + os;
            }
            else if (os.StartsWith("Mac", StringComparison.OrdinalIgnoreCase))
            {
                if (entry.Attributes.Contains("operatingSystemVersion"))
                {
                    string osVersion = (string)entry.Attributes["operatingSystemVersion"].GetValues(typeof(string))[0];
                    os += " " + osVersion;
                }
            }
            string osServicePack = GetOptionalAttributeOrDefault<string>(entry, "operatingSystemServicePack", "");
            string ip4Address = "";
            string ip6Address = "";
            // Each networkAddress value is classified by address family. When several values share
            // a family, the last one wins, and families other than IPv4 and IPv6 are ignored.
            if (entry.Attributes.Contains("networkAddress"))
            {
                DirectoryAttribute attr = entry.Attributes["networkAddress"];
                for (int i = 0; i < attr.Count; i++)
                {
                    string attrValue = attr[i].ToString();
                    if (IPAddress.TryParse(attrValue, out IPAddress parsed))
                    {
                        switch (parsed.AddressFamily)
                        {
                            case AddressFamily.InterNetwork:
                                ip4Address = attrValue;
                                break;

                            case AddressFamily.InterNetworkV6:
                                ip6Address = attrValue;
                                break;

                            default:
                                break;
                        }
                    }
                    //some old computer objects store zone identifiers in here, e.g. fe80::1%6
                    else if(attrValue.IndexOf('%') > -1)
                    {
                        // Only the part before the first % is parsed to pick the family, but the
                        // stored value keeps its zone suffix.
                        string addressWithoutZone = attrValue.Substring(0, attrValue.IndexOf('%'));
                        if (IPAddress.TryParse(addressWithoutZone, out IPAddress parsedWithoutZone))
                        {
                            switch (parsedWithoutZone.AddressFamily)
                            {
                                case AddressFamily.InterNetwork:
                                    ip4Address = attrValue;
                                    break;

                                case AddressFamily.InterNetworkV6:
                                    ip6Address = attrValue;
                                    break;

                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            // Null is returned instead of a Computer when name is null or empty; the empty case
            // has already thrown above.
            if (!String.IsNullOrEmpty(name))
            {
                return new Computer(name, dn, guid, parentGuid, country, city, office, owner, samName, dnsHostName,
                    os, osServicePack, ip4Address, ip6Address);
            } 
            return null;
        }
    }
}

using Welnevik.DistinguishedNameParser;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;

namespace EvveLor
{
    /// <summary>
    /// A directory container: the domain root (the base DN), an Organizational Unit or a built-in
    /// container.
    /// </summary>
    public class AdItem : LdapContainer
    {
        public AdItem(string name, DistinguishedName dn, string guid, string parentGuid, ContainerType containerType)
            : base(name, dn, guid, parentGuid, containerType)
        {
        }

        /// <summary>
        /// The entry at baseDn is the root: it needs no parentGUID and gets a null ParentGuid. Any
        /// other entry needs objectGUID, parentGUID and name (KeyNotFoundException) and must be an
        /// OU or a container (ArgumentException).
        /// </summary>
        public static AdItem FromSearchResultEntry(SearchResultEntry entry, DistinguishedName baseDn)
        {
            DistinguishedName dn = DistinguishedName.Parse(entry.DistinguishedName);
            ContainerType containerType = GetContainerType(entry.Attributes["objectClass"]);
            if (dn.Equals(baseDn))
            {
                string rootGuid = Service.ByteArrayToHexString(GetRequiredAttribute<byte[]>(entry, "objectGUID"));
                return new AdItem(GetRequiredAttribute<string>(entry, "name"), dn, rootGuid, null, containerType);
            }

            GetRequiredSearchResultEntryAttributes(entry, out dn, out string guid, out string parentGuid);
            string name = GetRequiredAttribute<string>(entry, "name");
            if (containerType == ContainerType.Unknown)
            {
                throw new ArgumentException("it is neither an organizational unit nor a container");
            }
            return new AdItem(name, dn, guid, parentGuid, containerType);
        }

        /// <summary>
        /// Builds a container from a group_container record with its parent_guid; an empty
        /// parent_guid is the root's.
        /// </summary>
        public static AdItem FromRecord(Dictionary<string, string> record, ILogger logger)
        {
            DistinguishedName dn = DistinguishedName.Empty;
            try
            {
                dn = DistinguishedName.Parse(record["dn"]);
            }
            catch (FormatException)
            {
                logger.Warning("Container record with GUID " + record["guid"] + " has invalid DN " + record["dn"] + ". Setting DN to the empty string.", LogSink.File | LogSink.Console);
            }
            string parentGuid = record["parent_guid"];
            return new AdItem(record["name"], dn, record["guid"], parentGuid == "" ? null : parentGuid, (ContainerType)int.Parse(record["type"]));
        }

        /// <summary>
        /// Stricter than Equals: DN, GUID, parent GUID, name and type must all match.
        /// </summary>
        public bool ExactlyEquals(AdItem other)
        {
            return Equals(other) &&
                Dn.Equals(other.Dn) &&
                ParentGuid == other.ParentGuid &&
                Name == other.Name &&
                ContainerType == other.ContainerType;
        }
    }
}

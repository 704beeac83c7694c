using Welnevik.DistinguishedNameParser;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Principal;
using System.Collections.Immutable;

namespace EvveLor
{
    /// <summary>
    /// A directory group and the distinguished names of its members.
    /// </summary>
    public class Group : LdapContainer
    {
        private static readonly IImmutableList<WellKnownSidType> DefaultNonDomainComputerGroupSids = ImmutableList.Create(
            WellKnownSidType.EnterpriseControllersSid
        );

        //domain-relative RIDs of the default computer groups
        private static readonly IImmutableSet<int> DefaultDomainComputerGroupRids = ImmutableHashSet.Create(
            515, //Domain computers
            516, //DCOs
            517, //Cert Publishers
            498, //RODCs
            521, //RODCs
            522  //CDOs
        );

        public ISet<DistinguishedName> Members { get; private set; }
        public Group(string name, DistinguishedName dn, string guid, string parentGuid, IEnumerable<DistinguishedName> members)
            : base(name, dn, guid, parentGuid, ContainerType.Group)
        {
            Members = new HashSet<DistinguishedName>(members);
        }

        public static Group FromSearchResultEntry(SearchResultEntry entry, Logger logger = null)
        {
            DistinguishedName dn;
            string guid, parentGuid;
            GetRequiredSearchResultEntryAttributes(entry, out dn, out guid, out parentGuid);

            string name = GetRequiredAttribute<string>(entry, "name");

            // An entry without a member attribute gives a group with no members.
            DirectoryAttribute memberAttribute = entry.Attributes["member"];
            IEnumerable<DistinguishedName> members = Enumerable.Empty<DistinguishedName>();
            if (memberAttribute != null)
            {
                string[] memberStrings = (string[]) memberAttribute.GetValues(typeof(string));

                // A malformed member DN throws here and fails the whole group.
                members = memberStrings.Select(member => DistinguishedName.Parse(member)).ToList();
            }

            return new Group(name, dn, guid, parentGuid, members);
        }

        public static Group FromRecord(Dictionary<string, string> record, string parentGuid, IEnumerable<DistinguishedName> members, ILogger logger)
        {
            DistinguishedName dn = DistinguishedName.Empty;
            try
            {
                dn = DistinguishedName.Parse(record["dn"]);
            }
            catch (FormatException)
            {
                logger.Warning("Group record with GUID " + record["guid"] + " has invalid DN " + record["dn"] + ". Setting DN to the empty string.", LogSink.File | LogSink.Console);
            }
            string guid = record["guid"];
            string name = record["name"];

            return new Group(name, dn, guid, parentGuid, members);
        }


        /// <summary>
        /// Stricter than Equals: also compares DN, parent GUID, name ignoring case, and the member
        /// set; a null ParentGuid is never exactly equal.
        /// </summary>
        public bool ExactlyEquals(Group other)
        {
            return Equals(other) &&
                Dn.Equals(other.Dn) &&
                ParentGuid != null && ParentGuid.Equals(other.ParentGuid) &&
                Name.Equals(other.Name, StringComparison.OrdinalIgnoreCase) &&
                Members.SetEquals(other.Members);
        }

        /// <summary>
        /// Hashes as LdapObject does, the GUID only, since groups are equal by the inherited
        /// Equals; the name and the members, which can change, are left to ExactlyEquals.
        /// </summary>
        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override string ToString()
        {
            string formattedMembers = string.Join("\n", Members.Select(m => "    " + m.ToString()));
            string result = string.Join(
                "\n",
                base.ToString(),
                "Members:",
                formattedMembers
            );
            return result;
        }

        /// <summary>
        /// Builds an adjacency list of groups and their members.
        /// </summary>
        public static Dictionary<string, HashSet<string>> BuildMemberships<T>(IDictionary<string, Group> groups,
            IDictionary<string, T> ldapObjects,
            Dictionary<string, HashSet<string>> memberships = null,
            ILogger logger = null) where T : LdapObject
        {
            var result = memberships ?? new Dictionary<string, HashSet<string>>();

            if (groups.Count == 0)
            {
                logger?.Debug("No groups for which to build memberships. Skipping.", LogSink.File | LogSink.Console);
                return result;
            }

            if (ldapObjects.Count == 0)
            {
                logger?.Debug("No possible member objects. Skipping.", LogSink.File | LogSink.Console);
                return result;
            }

            Type type = typeof(T);

            // ToDictionary throws if two objects share a DN.
            var objectsByDn = ldapObjects.Values.ToDictionary(sourceObject => sourceObject.Dn);

            int totalMemberships = 0;
            logger?.Debug($"Building relationships between {groups.Count} groups and {ldapObjects.Count} {type}.", LogSink.File | LogSink.Console);
            foreach (var group in groups.Values)
            {
                if (group.Members == null || group.Members.Count == 0)
                {
                    logger?.Debug($"{group.Dn} has no members. Skipping.", LogSink.File | LogSink.Console);
                    continue;
                }
                logger?.Debug($"Computing members of type {type} for {group.Dn}", LogSink.File | LogSink.Console);
                var groupMembers = (HashSet<string>) null;

                foreach (var memberDn in group.Members)
                {
                    if (!objectsByDn.TryGetValue(memberDn, out var member))
                    {
                        logger?.Debug($"   {memberDn} was not found.", LogSink.File | LogSink.Console);
                        continue;
                    }

                    //this is so that we avoid making an empty HashSet for any groups that don't contain any T members
                    if (!result.TryGetValue(group.Guid, out groupMembers))
                    {
                        groupMembers = new HashSet<string>();
                        result.Add(group.Guid, groupMembers);
                    }

                    logger?.Debug($"   {memberDn} was found.", LogSink.File | LogSink.Console);
                    groupMembers.Add(member.Guid);
                    totalMemberships += 1;
                }
                logger?.Debug($"Found {(groupMembers == null ? "0" : groupMembers.Count.ToString())} members of type {type} for {group.Dn} (out of {group.Members.Count} members).", LogSink.File | LogSink.Console);
            }
            logger?.Debug($"{totalMemberships} relationships added between {groups.Count} groups and {ldapObjects.Count} {type}.", LogSink.File | LogSink.Console);

            return result;
        }

        /// <summary>
        /// True for default computer groups: the listed well-known SIDs, or a domain SID (first
        /// subauthority 21) ending in one of the listed RIDs.
        /// </summary>
        public static bool IsDefaultComputerGroupSid(SecurityIdentifier sid)
        {
            if (sid == null)
            {
                throw new ArgumentNullException(nameof(sid));
            }

            //first, if it's a well-known SID, we can just check and return
            foreach (var knownType in DefaultNonDomainComputerGroupSids)
            {
                if (sid.IsWellKnown(knownType))
                {
                    return true;
                }
            }

            //check to see if we can handle this
            int binaryLength = sid.BinaryLength;
            // https://docs.microsoft.com/en-us/windows/desktop/SecAuthZ/sid-components
            // To compare information in an access control entry (ACE) with the SID of the user attempting to access the
            // object, efficient SID comparison algorithms read the SubAuthority array using the SubAuthorityCount field
            // as the byte count. For this reason, all SIDs should allocate the maximum size for the SubAuthority array
            // (SID_MAX_SUB_AUTHORITIES).
            // => The maximum subauthorities is 15, which means the maximum length for a SID is:
            //      68 bytes = 8 bytes for the base of a SID
            //               + (15 subauths * 4)
            if (binaryLength < 28)
            {
                //some SID types (at least the ones for Everyone and Creator/Owner)
                //only have one subauthority, which would put their binary length at 12 or 16 bytes
                //while the minumum first byte for our target type of SID is 2
                return false;
            }
            //get bytes
            byte[] bytes = new byte[binaryLength];
            sid.GetBinaryForm(bytes, 0);

            //structure: S-R-I-S-S-S*<variable>
            // Checks:
            // 1. S: R (first sub) == 21 (NT Authority SID)
            // 2. S: R Last Sub == DC/DCO/CD/RD/ROD/CDO
            
            //RID check
            //first 8 bytes are the revision byte, the subauthority count and 48 bits of authority (which should be either 0 or 5)
            int firstSub = BitConverter.ToInt32(bytes, 8);
            if (firstSub == 21)
            {
                //we only care about the comparing the last 4 bytes, or 8 hex characters
                //because that's all the computer is actually controlling
                int lastSub = BitConverter.ToInt32(bytes, binaryLength - 4);
                return DefaultDomainComputerGroupRids.Contains(lastSub);
            }
            return false;
        }
    }
}

using Welnevik.DistinguishedNameParser;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace EvveLor
{
    /// <summary>
    /// Holds one directory server's connection settings, its domain identity and the containers,
    /// computers, groups and users stored for it, all keyed by GUID.
    /// </summary>
    public class LdapDomainServer
    {

        /// <summary>
        /// Root AdItem - the AdItem which has no parent.
        /// </summary>
        public AdItem Root { get; private set; }

        /// <summary>
        /// Dictionary of GUIDs -> Group.
        /// </summary>
        public Dictionary<string, Group> Groups { get; private set; }

        /// <summary>
        /// All AdItems for this Domain. Queryable by GUID.
        /// </summary>
        public Dictionary<string, AdItem> AdItems { get; private set; }

        /// <summary>
        /// All Users for this Domain. Queryable by GUID.
        /// </summary>
        public Dictionary<string, User> Users { get; private set; }

        /// <summary>
        /// All Computers for this Domain. Queryable by GUID.
        /// </summary>
        public Dictionary<string, Computer> Computers { get; private set; }

        /// <summary>
        /// Valid X509Certificates used as the root certificates during authentication to this LdapDomainServer.
        /// </summary>
        public ICollection<X509Certificate2> TrustedCertificates { get; private set; }
            = null;

        /// <summary>
        /// DistinguishedName helper for the root distinguished name, e.g. "DC=h,DC=local".
        /// </summary>
        public DistinguishedName BaseDn { get; private set; }
            = DistinguishedName.Empty;

        /// <summary>
        /// The server to use when establishing an LDAP connection, e.g. ldap.lab.local.
        /// </summary>
        public string Server { get; private set; }
            = "";

        public ushort Port { get; private set; }
            = 389;

        /// <summary>
        /// Authenticating credential used when establishing an LDAP connection.
        /// </summary>
        public NetworkCredential Credential { get; private set; }
            = null;

        /// <summary>
        /// Protocol used when establishing an LDAP connection, e.g. ldaps, ldap.
        /// </summary>
        public string Protocol { get; private set; }
            = "";

        /// <summary>
        /// Domain name, e.g. h.local, or lab.local.
        /// </summary>
        public string DomainName { get; set; }
            = string.Empty;

        /// <summary>
        /// Display name for this LDAP server. This can be reset by the user. 
        /// </summary>
        public string DisplayName { get; set; }
            = string.Empty;

        /// <summary>
        /// NetBIOS name for this domain. Sometimes exists for domains used for compatibility purposes with 
        /// older systems, e.g. lab.local and LAB are two names for the same domain in Windows.
        /// </summary>
        public string NetBiosName { get; set; }
            = string.Empty;

        /// <summary>
        /// GUID used in LDAP to identify this domain.
        /// </summary>
        public string Guid { get; set; }
            = string.Empty;

        /// <summary>
        /// The "name" attribute of the root distinguished name. This can be used to identify the root of the Active
        /// Directory tree, which in some cases is a better name for an organization than domain name.
        /// </summary>
        public string RootName { get; set; }
            = string.Empty;

        /// <summary>
        /// VDOM ID for this LDAP server.
        /// </summary>
        public long LdapId { get; set; }
            = Database.InvalidRecordId;

        /// <summary>
        /// VDOM ID for this domain (in the domain table in VDOM).
        /// </summary>
        public long DomainId { get; set; }
            = Database.InvalidRecordId;

        public Logger Logger { get; set; }

        /// <summary>
        /// Constructor for LdapDomainServer, which makes a LDAP connection in order to populate the instance variables.
        /// </summary>
        /// <param name="ldapSyncSettings"></param>
        /// <param name="databaseVdom"></param>
        /// <param name="ldapId"></param>
        public LdapDomainServer(
            Logger logger,
            Database databaseVdom,
            long ldapId,
            LdapSynchronisationSettings ldapSyncSettings)
        {
            Logger = logger;
            LdapId = ldapId;
            // Settings have to be loaded before connecting, because Server, Credential,
            // certificates, Protocol and Port all come from them.
            LoadLdapRecord(ldapSyncSettings);

            using (var connection = LdapHelpers.Connect(logger,
                Server,
                Credential,
                TrustedCertificates,
                Protocol,
                Port
                ))
            {
                // Domain info is refreshed before the database is written, so the domain record
                // and base DN hold the current name even after the domain has been renamed.
                GetLatestDomainInfo(connection);
                databaseVdom.UpdateDomainRecord(LdapId, DomainName, DisplayName, RootName, NetBiosName, Guid);
                databaseVdom.UpdateBaseDn("ldap", $"{LdapId}", $"{BaseDn}");
                // The domain id is looked up by display name, so it has to come after
                // GetLatestDomainInfo sets DisplayName.
                DomainId = databaseVdom.GetDomainId(ldapSyncSettings.LdapId.ToString(), DisplayName);
                var containerRecords = databaseVdom.ReadContainerRecords(DomainId);
                LoadContainers(containerRecords);
                var computerRecords = databaseVdom.ReadComputerRecords(DomainId);
                LoadComputers(computerRecords);
                var groupRecords = databaseVdom.ReadGroupRecords(DomainId);
                var groupParentRecords = databaseVdom.ReadGroupParentRecords(DomainId);
                LoadGroups(groupRecords, groupParentRecords);
                // Users are read by the LDAP server id, while the other object kinds are read by
                // domain id.
                var userRecords = databaseVdom.ReadUserRecords(LdapId);
                LoadUsers(userRecords);
            }
        }

        /// <summary>
        /// Loads the LDAP server settings for this LDAP server from LdapSynchronisationSettings.
        /// </summary>
        /// <param name="ldapSyncSettings"></param>
        public void LoadLdapRecord(LdapSynchronisationSettings ldapSyncSettings)
        {
            Server = ldapSyncSettings.Host.Trim();
            TrustedCertificates = ldapSyncSettings.TrustedCertificates;
            BaseDn = DistinguishedName.Parse(ldapSyncSettings.BaseDn);
            Port = ldapSyncSettings.Port;
            Credential = ldapSyncSettings.Credential;
            Protocol = ldapSyncSettings.Protocol;
        }

        /// <summary>
        /// This updates the domain description: DomainName, DisplayName, NetBiosName, Guid
        /// </summary>
        public void GetLatestDomainInfo(LdapConnection connection)
        {
            // An empty base DN means none was configured, so the server's own naming context is
            // used as the search base.
            if (BaseDn.Rdns.Count == 0)
            {
                // Base DN isn't populated for the first time, provide default value.
                // Get RootDSE. Root DSE has an attribute defaultNamingContext that returns
                // the default base canonical name.
                var rootDseEntry = LdapHelpers.GetRootDseAttributes(connection, false);
                var ldapNamingContext = LdapHelpers.GetNamingContext(rootDseEntry);
                if (ldapNamingContext == null)
                {
                    throw new InvalidOperationException($"No base DN was specified for {Server}, " +
                        $"and no suitable naming context was found as a search base.");
                }
                BaseDn = DistinguishedName.Parse(ldapNamingContext);
            }

            // Figure out the GUID and name, and convert the DN to a dotted domain name.
            var searchBase = BaseDn.ToString();
            var searchRequest = new SearchRequest(searchBase, "(objectClass=*)", SearchScope.Base, "objectGUID", "name");
            SearchResultEntry entry;
            try
            {
                var response = (SearchResponse)connection.SendRequest(searchRequest);
                if (response.Entries.Count > 0)
                {
                    entry = response.Entries[0];
                }
                else
                {
                    // An empty result is raised as the same exception type, so it goes through the
                    // rename recovery below as well.
                    throw new DirectoryOperationException(response, response.ErrorMessage);
                }
            }
            catch (DirectoryOperationException e) when
                (e.Response.ResultCode == ResultCode.NoSuchObject &&
                Guid != "")
            {
                // Search base is filled in but doesn't exist anymore. Try searching for the GUID on the server.
                // The domain was probably renamed, but we wouldn't know what it's called now otherwise.
                var rootDseEntry = LdapHelpers.GetRootDseAttributes(connection, false);
                string ldapNamingContext = LdapHelpers.GetNamingContext(rootDseEntry);
                if (ldapNamingContext == null)
                {
                    throw new Exception(
                        $"Failed with NoSuchObject when searching for {BaseDn} (GUID {Guid}), but there is " + 
                        $"no suitable NC to use as a search base to get its new name.");
                }
                
                // Subtree scope is used because the renamed base could sit anywhere beneath the
                // naming context.
                const SearchScope scope = SearchScope.Subtree;
                var guidSearchRequest = new SearchRequest(
                    ldapNamingContext,
                    LdapHelpers.GetObjectGuidFilter(Guid, true),
                    scope,
                    "objectGUID",
                    "distinguishedName",
                    "name");
                var guidSearchResponse = (SearchResponse)connection.SendRequest(guidSearchRequest);
                if (guidSearchResponse.Entries.Count > 0)
                {
                    entry = guidSearchResponse.Entries[0];
                    BaseDn = DistinguishedName.Parse(entry.DistinguishedName);
                }
                else
                {
                    // If the GUID is not found either, the original NoSuchObject error is rethrown
                    // unchanged.
                    throw;
                }

            }
            var ds = BaseDn.ToString();
            // The domain name is made from the first DC component onward, so leading OU or CN
            // parts are dropped.
            int dcIndex = ds.IndexOf("DC=", StringComparison.OrdinalIgnoreCase);
            if (dcIndex < 0)
            {
                throw new InvalidOperationException($"Getting {BaseDn} GUID and name succeeded, but {BaseDn} doesn't contain any DC attributes.");
            }
            DomainName = ds.Substring(dcIndex);
            // Example: "OU=Sales,DC=lab,DC=local" becomes "DC=lab,DC=local" and then "lab.local".
            DomainName = Regex.Replace(DomainName, "DC=", "", RegexOptions.IgnoreCase).Replace(",", ".");
            // The NetBIOS name is always cleared here; it is not read from the directory.
            NetBiosName = "";
            // When the base DN begins with DC the base is the domain root, so the dotted domain
            // name serves as the display name; otherwise the entry's name attribute is used, and
            // failing that the full DN.
            if (dcIndex == 0)
            {
                DisplayName = DomainName;
            }
            else if (entry.Attributes.Contains("name"))
            {
                DisplayName = entry.Attributes["name"][0].ToString();
            }
            else
            {
                DisplayName = ds;
            }

            RootName = DisplayName;

            if (entry.Attributes.Contains("objectGUID"))
            {
                // objectGUID comes back as raw bytes and is stored as hex; the rename lookup above
                // searches by this same value.
                Guid = Service.ByteArrayToHexString((byte[])entry.Attributes["objectGUID"][0]);
            }
            else
            {
                // With no GUID, a later rename cannot be recovered, because the catch filter needs
                // a non-empty Guid.
                Guid = "";
            }
        }

        /// <summary>
        /// Loads containers into <see cref="AdItems"/> dictionary.
        /// </summary>
        /// <param name="containerRecords"></param>
        private void LoadContainers(List<Dictionary<string, string>> containerRecords)
        {
            // Each load builds a new dictionary, so records from an earlier load never remain.
            AdItems = new Dictionary<string, AdItem>();
            foreach (var rec in containerRecords)
            {
                try
                {
                    var adItem = AdItem.FromRecord(rec, Logger);
                    // A record that fails to parse, or whose GUID is already present, is logged
                    // and skipped so one bad row does not stop the load.
                    AdItems.Add(adItem.Guid, adItem);
                    Logger.Debug($"Loaded container {adItem}", LogSink.File | LogSink.Console);
                }
                catch (Exception e)
                {
                    Logger.Warning($"Failed to load container with GUID {rec["guid"]}: {e}", LogSink.All);
                }
            }
        }

        /// <summary>
        /// Loads computers from database into <see cref="Computers"/> dictionary.
        /// </summary>
        /// <param name="computerRecords"></param>
        private void LoadComputers(List<Dictionary<string, string>> computerRecords)
        {
            Computers = new Dictionary<string, Computer>();
            foreach (var rec in computerRecords)
            {
                try
                {
                    var computer = Computer.FromRecord(rec, Logger);
                    Computers.Add(computer.Guid, computer);
                    Logger.Debug($"Loaded computer {computer}", LogSink.File | LogSink.Console);
                }
                catch (Exception e)
                {
                    Logger.Warning($"Failed to load computer with GUID {rec["guid"]}: {e}", LogSink.All);
                }
            }
        }

        /// <summary>
        /// Loads groups from database into <see cref="Groups"/> dictionary.
        /// </summary>
        /// <param name="groupRecords"></param>
        /// <param name="groupParentRecords"></param>
        private void LoadGroups(List<Dictionary<string, string>> groupRecords, List<Dictionary<string, string>> groupParentRecords)
        {
            var groupParents = new Dictionary<string, string>();
            var groupMemberDns = new Dictionary<string, List<DistinguishedName>>();
            // Parent rows hold two relations: a group parent means membership, kept as member DNs,
            // and any other parent is the group's location in the tree.
            foreach (var r in groupParentRecords)
            {
                string childGuid = r["child_guid"];
                string childDn = r["child_dn"];
                string parentGuid = r["parent_guid"];
                // A parent_type that is not an integer throws here and ends the whole group load,
                // because this parse has no catch.
                ContainerType parentType = (ContainerType)int.Parse(r["parent_type"]);
                if (parentType == ContainerType.Group)
                {
                    try
                    {
                        var childDnParsed = DistinguishedName.Parse(childDn);
                        if (!groupMemberDns.TryGetValue(parentGuid, out List<DistinguishedName> members))
                        {
                            members = new List<DistinguishedName>();
                            groupMemberDns.Add(parentGuid, members);
                        }
                        members.Add(childDnParsed);
                    }
                    catch (FormatException)
                    {
                        Logger.Warning(
                            $"Child DN {childDn} is not a valid distinguished name. Ignoring this group membership.",
                            LogSink.File | LogSink.Console);
                    }
                }
                else
                {
                    // Only one non-group parent is kept per child; a later row overwrites an
                    // earlier one.
                    groupParents[childGuid] = parentGuid;
                }
            }

            var groups = new Dictionary<string, Group>();
            foreach (var rec in groupRecords)
            {
                string parentGuid;
                // A group without a location row gets a null parent, which BuildRelationships
                // treats as top-level.
                groupParents.TryGetValue(rec["guid"], out parentGuid);
                List<DistinguishedName> memberDns;
                groupMemberDns.TryGetValue(rec["guid"], out memberDns);
                // A group with no members is given an empty sequence rather than null.
                var group = Group.FromRecord(rec, parentGuid, memberDns ?? Enumerable.Empty<DistinguishedName>(), Logger);
                // Unlike the other loaders this has no catch, so one bad group record or a
                // duplicate GUID aborts the load and leaves Groups unset.
                groups.Add(group.Guid, group);
                Logger.Debug($"Loaded group {group}", LogSink.File | LogSink.Console);
            }
            // Groups is assigned only once every record has loaded, so a failure part way leaves
            // the previous dictionary in place.
            Groups = groups;
        }

        /// <summary>
        /// Loads users from database into <see cref="Users"/> dictionary.
        /// </summary>
        /// <param name="userRecords"></param>
        private void LoadUsers(List<Dictionary<string, string>> userRecords)
        {
            Users = new Dictionary<string, User>();
            foreach (var rec in userRecords)
            {
                try
                {
                    var user = User.FromRecord(rec, Logger);
                    Users.Add(user.Guid, user);
                    Logger.Debug($"Loaded user {user}", LogSink.File | LogSink.Console);
                }
                catch (Exception e)
                {
                    Logger.Warning($"Failed to load user with GUID {rec["guid"]}: {e}", LogSink.All);
                }
            }
        }

        /// <summary>
        /// Applies updated objects to LDAP cache in this instance.
        /// </summary>
        /// <param name="adItems"></param>
        /// <param name="groups"></param>
        /// <param name="computers"></param>
        /// <param name="users"></param>
        public void ApplyUpdates(
            Dictionary<string, AdItem> adItems,
            Dictionary<string, Group> groups,
            Dictionary<string, Computer> computers,
            Dictionary<string, User> users)
        {
            // The given dictionaries are kept as they are, not copied, so later changes to them
            // show through this instance.
            AdItems = adItems;
            Groups = groups;
            Computers = computers;
            Users = users;
        }
    }
}

/*
 * Connects to an LDAP directory, works out the domain's naming context, DNS name and NetBIOS name,
 * then lists enabled person accounts under a search base as name and GUID pairs. GetUsers reads
 * the root DSE first, because every later step depends on the naming context it yields. It then
 * reads the partitions container for the NetBIOS name, checks that the search base exists and
 * records its GUID, and finally runs a paged subtree search. Results go into the caller's list and
 * into public members, while failures are reported through the return value plus Error and
 * LdapErrorCode rather than thrown. AttributeDump formats an entry's attributes for debug logging.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace EvveLor
{
    class LdapUserSearch
    {
        /// <summary>
        /// Hex string of the search base's objectGUID, assigned by GetUsers only when the base
        /// entry carries that attribute.
        /// </summary>
        public string Guid { get; private set; }
        public int LdapErrorCode { get; private set; }
        public string Error { get; private set; }

        /// <summary>
        /// Filled in by GetUsers; NetbiosName is assigned only when a partitions entry matches the
        /// domain's DNS name.
        /// </summary>
        public string DomainName = string.Empty;
        public string NetbiosName = string.Empty;

        Logger Logger { get; }

        public LdapUserSearch(Logger logger)
        {
            this.Logger = logger;
        }

        /// <summary>
        /// An empty baseDn is replaced with the domain naming context and written back to the
        /// caller. Users are appended to the caller's list, which is not cleared first. Returns
        /// false with Error set on any failure.
        /// </summary>
        public bool GetUsers(string server, ref string baseDn, string user, string password, string protocol, ushort port, string certName, ref List<Dictionary<string, string>> users)
        {            
            // Clears the previous call's error state so a success does not report a stale error.
            LdapErrorCode = 0;
            Error = string.Empty;

            bool success = false;  
            try
            {
                using (LdapConnection connection = LdapHelpers.Connect(server, new System.Net.NetworkCredential(user, password), certName, protocol, port))
                {
                    SearchResultEntry rootDse = LdapHelpers.GetRootDseAttributes(connection);

                    string ldapNamingContext;
                    if (rootDse.Attributes.Contains("defaultNamingContext"))
                    {
                        // Good - everything is ready to go.
                        ldapNamingContext = rootDse.Attributes["defaultNamingContext"][0].ToString();
                    }
                    else if (rootDse.Attributes.Contains("rootDomainNamingContext"))
                    {
                        // In some cases (particularly older DCs that have been upgraded) the
                        // defaultNamingContext is missing but we can use rootDomainNamingContext
                        ldapNamingContext = rootDse.Attributes["rootDomainNamingContext"][0].ToString();
                        Logger.Warning("No default naming context in root DSE attributes for " + server + " - using root domain naming context " + ldapNamingContext + " instead.", LogSink.All);
                    }
                    else
                    {
                        // No DN - nothing is going to work here.
                        Error = "No default or root domain naming contexts found for " + server + ".";
                        Logger.Debug("Root DSE contents for " + server + ":\n" + LdapUserSearch.AttributeDump(rootDse), LogSink.File | LogSink.Console);
                        return false;
                    }

                    string configurationNc;
                    if (rootDse.Attributes.Contains("configurationNamingContext"))
                    {
                        configurationNc = rootDse.Attributes["configurationNamingContext"][0].ToString();
                    }
                    else
                    {
                        // Fallback that places the configuration container directly under the
                        // domain naming context, which matches Active Directory's layout when the
                        // domain is the forest root.
                        configurationNc = @"CN=Configuration," + ldapNamingContext;
                        Logger.Warning("No configuration naming context found for " + server + ". Trying " + configurationNc +".", LogSink.All);
                        Logger.Debug("Root DSE attributes for " + server + ":\n" + LdapUserSearch.AttributeDump(rootDse), LogSink.File | LogSink.Console);
                    }

                    // Strips every "DC=" and turns commas into dots; for example,
                    // "DC=corp,DC=example,DC=com" becomes "corp.example.com".
                    string domainDnsName = Regex.Replace(ldapNamingContext, @"DC=", "", RegexOptions.IgnoreCase).Replace(",", ".");
                    string partitionsDn = @"CN=Partitions," + configurationNc;
                    // Selects the partitions entry whose dnsRoot equals this domain and that has a
                    // NetBIOS name, so entries without one are skipped.
                    string netBIOSDomainFilter = @"(&(dnsRoot=" + domainDnsName + ")(nETBIOSName=*))";

                    List<SearchResponse> domains = LdapHelpers.SearchDirectoryPaged(connection, partitionsDn, netBIOSDomainFilter, System.DirectoryServices.Protocols.SearchScope.OneLevel, new string[] { "nETBIOSName" });
                    // The first page with any entry wins, and later pages are not read.
                    foreach (SearchResponse response in domains)
                    {
                        if (response.Entries.Count > 0)
                        {
                            NetbiosName = response.Entries[0].Attributes["nETBIOSName"][0].ToString();
                            break;
                        }
                    }

                    DomainName = domainDnsName;

                    if (baseDn == string.Empty)
                    {
                        // Default to the DNS naming context.
                        baseDn = ldapNamingContext;
                    }

                    // A base-scope search reads only the base entry itself, and
                    // "(distinguishedName=*)" matches any entry. An empty result therefore means
                    // the base is missing or unreadable.
                    List<SearchResponse> baseResponse = LdapHelpers.SearchDirectoryPaged(connection, baseDn, "(distinguishedName=*)", System.DirectoryServices.Protocols.SearchScope.Base, new string[] { "objectGUID" });
                    if ((baseResponse.Count > 0) && (baseResponse[0].Entries.Count > 0))
                    {
                        DirectoryAttribute guidValue = baseResponse[0].Entries[0].Attributes["objectGUID"];

                        // A base without objectGUID leaves Guid unchanged but still counts as
                        // found.
                        if (guidValue != null)
                        {
                            Guid = Service.ByteArrayToHexString((byte[])guidValue[0]);
                        }

                        success = true;
                    }
                    else
                    {
                        // A search root that cannot be read fails the call rather than looking like
                        // an empty user list.
                        Error = "The search root " + baseDn + " was not found.";
                        return false;
                    }

                    // Skips disabled accounts by testing bit 2 of userAccountControl (the
                    // account-disabled flag) with the bitwise-AND matching rule. Requiring
                    // sAMAccountName narrows person-category entries to those with a logon name.
                    string filter = @"(&(objectCategory=person)(sAMAccountName=*)(!(userAccountControl:1.2.840.113556.1.4.803:=2)))";
                    // With referral chasing off, the subtree search returns only what this server
                    // holds.
                    connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;

                    List<SearchResponse> userResponses = LdapHelpers.SearchDirectoryPaged(connection, baseDn, filter, System.DirectoryServices.Protocols.SearchScope.Subtree, new string[] { "sAMAccountName", "objectGUID" });

                    foreach (SearchResponse response in userResponses)
                    {
                        foreach (SearchResultEntry result in response.Entries)
                        {
                            // Both attributes are indexed directly. An entry lacking either
                            // throws, the general catch fails the whole call, and users keeps the
                            // entries added before it.
                            string samAccountName = result.Attributes["sAMAccountName"][0].ToString();
                            string objectGuid = Service.ByteArrayToHexString((byte[])result.Attributes["objectGUID"][0]);

                            Dictionary<string, string> d = new Dictionary<string, string>
                            {
                                ["name"] = samAccountName,
                                ["guid"] = objectGuid
                            };

                            users.Add(d);
                        }
                    }

                    success = true;
                }
            }
            catch (LdapException le)
            {
                // LdapException carries the server's result code; any other exception leaves
                // LdapErrorCode at zero.
                success = false;
                LdapErrorCode = le.ErrorCode;
                Error = le.Message;
            }
            catch (Exception e)
            {
                success = false;
                Error = e.Message;
            }
            
            return success;
        }

        /// <summary>
        /// Writes one line per attribute: "name = value" when it has one value, a "name =" line
        /// followed by tab-indented values when it has several, and "name = (empty)" when it has
        /// none.
        /// </summary>
        internal static string AttributeDump(SearchResultEntry attribsEntry)
        {
            StringBuilder attributeDump = new StringBuilder();
            foreach (string attribute in attribsEntry.Attributes.AttributeNames)
            {
                DirectoryAttribute dirAttribute = attribsEntry.Attributes[attribute];
                if (dirAttribute.Count > 1)
                {
                    attributeDump.AppendFormat("{0} =\n", attribute);
                    foreach(var value in dirAttribute)
                    {
                        attributeDump.AppendFormat("\t{0}\n", value.ToString());
                    }
                }
                else if (dirAttribute.Count == 1)
                {
                    attributeDump.AppendFormat("{0} = {1}\n", attribute, dirAttribute[0].ToString());
                }
                else
                {
                    attributeDump.AppendFormat("{0} = (empty)\n", attribute);
                }
            }

            return attributeDump.ToString();
        }
    }
}

using Welnevik.DistinguishedNameParser;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;

namespace EvveLor
{
    /// <summary>
    /// Connecting to and searching directory servers, and the LDAP id each sync thread works for.
    /// </summary>
    public static class LdapHelpers
    {
        private const string SyncTokenSlotName = "SyncToken";

        private const int PageSize = 1000;

        /// <summary>
        /// The slot this thread keeps its LDAP id in: a worker that frees the named slot when it
        /// ends does not take the id away from threads still working.
        /// </summary>
        [ThreadStatic]
        private static LocalDataStoreSlot syncTokenSlot;

        private static readonly ConcurrentDictionary<string, SearchResultEntry> RootDseCache = new ConcurrentDictionary<string, SearchResultEntry>();

        public static void SetThreadLdapId(Service.WorkZone workZone, long ldapId)
        {
            syncTokenSlot = Thread.GetNamedDataSlot(SyncTokenSlotName);
            Thread.SetData(syncTokenSlot, ldapId);
        }

        /// <summary>
        /// Throws when this thread works for no LDAP, or for one that is no longer synced.
        /// </summary>
        public static void AssertThreadLdapExists()
        {
            object ldapId = syncTokenSlot == null ? null : Thread.GetData(syncTokenSlot);
            if (ldapId == null)
            {
                throw new InvalidOperationException("No LDAP ID is set for this thread.");
            }
            if (!Service.DoesLdapStillExist((long)ldapId))
            {
                throw new InvalidOperationException($"LDAP ID {ldapId} no longer exists, stopping its sync.");
            }
        }

        /// <summary>
        /// Returns a connection bound with the credential: SSL on the port for "ldaps", TLS started
        /// on the connection for "STARTTLS", plain otherwise. When trusted certificates are given,
        /// the server's certificate must chain to one of them.
        /// </summary>
        public static LdapConnection Connect(Logger logger, string server, NetworkCredential credential, ICollection<X509Certificate2> trustedCertificates, string protocol, ushort port)
        {
            var connection = new LdapConnection(new LdapDirectoryIdentifier(server, port), credential, AuthType.Basic);
            try
            {
                connection.SessionOptions.ProtocolVersion = 3;
                if (trustedCertificates != null && trustedCertificates.Count > 0)
                {
                    connection.SessionOptions.TrustedCertificatesDirectory = WriteTrustedCertificates(trustedCertificates);
                    connection.SessionOptions.StartNewTlsSessionContext();
                }
                if (string.Equals(protocol, "ldaps", StringComparison.OrdinalIgnoreCase))
                {
                    connection.SessionOptions.SecureSocketLayer = true;
                }
                else if (protocol == "STARTTLS")
                {
                    connection.SessionOptions.StartTransportLayerSecurity(null);
                }
                logger?.Debug($"Binding to {server}:{port} over {(string.IsNullOrEmpty(protocol) ? "ldap" : protocol)} as {credential?.UserName}.", LogSink.File | LogSink.Console);
                connection.Bind();
                return connection;
            }
            catch
            {
                connection.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Writes the certificates as PEM into a folder of their own, which libldap reads.
        /// </summary>
        private static string WriteTrustedCertificates(ICollection<X509Certificate2> certificates)
        {
            string name = string.Join("-", certificates.Select(c => c.Thumbprint).OrderBy(t => t));
            string directory = Path.Combine(Path.GetTempPath(), "EvveLor-trusted-" + Service.ByteArrayToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.ASCII.GetBytes(name))).Substring(0, 16));
            Directory.CreateDirectory(directory);
            foreach (var certificate in certificates)
            {
                // Connections that share the folder may be reading the file, so it is written
                // only once, through a temporary file moved into place, and never truncated.
                string path = Path.Combine(directory, certificate.Thumbprint + ".pem");
                if (!File.Exists(path))
                {
                    string temporary = path + "." + Guid.NewGuid().ToString("N");
                    File.WriteAllText(temporary, certificate.ExportCertificatePem() + "\n");
                    File.Move(temporary, path, true);
                }
            }
            return directory;
        }

        /// <summary>
        /// Reads the root DSE of the connection's server, once per server until ClearCaches.
        /// </summary>
        public static SearchResultEntry GetRootDseAttributes(LdapConnection connection, bool useCache = true)
        {
            var identifier = (LdapDirectoryIdentifier)connection.Directory;
            string key = string.Join(",", identifier.Servers) + ":" + identifier.PortNumber;
            if (useCache && RootDseCache.TryGetValue(key, out SearchResultEntry cached))
            {
                return cached;
            }
            var response = (SearchResponse)connection.SendRequest(new SearchRequest("", "(objectClass=*)", SearchScope.Base, null));
            SearchResultEntry rootDse = response.Entries[0];
            RootDseCache[key] = rootDse;
            return rootDse;
        }

        public static void ClearCaches()
        {
            RootDseCache.Clear();
        }

        /// <summary>
        /// defaultNamingContext, else rootDomainNamingContext, else null.
        /// </summary>
        public static string GetNamingContext(SearchResultEntry rootDse)
        {
            foreach (string attribute in new[] { "defaultNamingContext", "rootDomainNamingContext" })
            {
                if (rootDse.Attributes.Contains(attribute) && rootDse.Attributes[attribute].Count > 0)
                {
                    return (string)rootDse.Attributes[attribute].GetValues(typeof(string))[0];
                }
            }
            return null;
        }

        /// <summary>
        /// The filter matching the objectGUID whose bytes the hex string holds, as
        /// Service.ByteArrayToHexString writes them; otherwise guid is a System.Guid string.
        /// </summary>
        public static string GetObjectGuidFilter(string guid, bool isHexBytes)
        {
            string hex = isHexBytes ? guid : Service.ByteArrayToHexString(new Guid(guid).ToByteArray());
            var filter = new StringBuilder("(objectGUID=");
            for (int i = 0; i + 1 < hex.Length; i += 2)
            {
                filter.Append('\\').Append(hex, i, 2);
            }
            return filter.Append(')').ToString();
        }

        /// <summary>
        /// Searches page by page and returns every page.
        /// </summary>
        public static List<SearchResponse> SearchDirectoryPaged(LdapConnection connection, string baseDn, string query, SearchScope searchScope, string[] attributes)
        {
            var responses = new List<SearchResponse>();
            var request = new SearchRequest(baseDn, query, searchScope, attributes);
            var pageControl = new PageResultRequestControl(PageSize);
            request.Controls.Add(pageControl);
            while (true)
            {
                var response = (SearchResponse)connection.SendRequest(request);
                responses.Add(response);
                var pageResponse = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault();
                if (pageResponse == null || pageResponse.Cookie == null || pageResponse.Cookie.Length == 0)
                {
                    return responses;
                }
                pageControl.Cookie = pageResponse.Cookie;
            }
        }

        /// <summary>
        /// The canonical name AD gives a DN: "DC=lab,DC=local" is "lab.local/" and
        /// "OU=Europe,OU=Sales,DC=lab,DC=local" is "lab.local/Sales/Europe".
        /// </summary>
        public static string GetCanonicalName(DistinguishedName dn)
        {
            var domain = new List<string>();
            var path = new List<string>();
            foreach (var rdn in dn.Rdns)
            {
                var attribute = rdn.Attributes.First();
                string value = attribute.Value.ToString().Replace("\\", "");
                if (attribute.Key.Equals(AttributeType.DC))
                {
                    domain.Add(value);
                }
                else
                {
                    path.Insert(0, value);
                }
            }
            return string.Join(".", domain) + "/" + string.Join("/", path);
        }
    }
}

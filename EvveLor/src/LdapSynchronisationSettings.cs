/*
 * Holds one LDAP server's connection settings as read-only values: id, host, port, base DN,
 * credential, protocol name and trusted certificates, all set once in the constructor.
 */
using Welnevik.DistinguishedNameParser;
using Newtonsoft.Json;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace EvveLor
{
    public class LdapSynchronisationSettings
    {
        // These are session specific settings
        public long LdapId { get; }
        public string Host { get; }
        public ushort Port { get; }
        public string BaseDn { get; }
        public NetworkCredential Credential { get; }
        public string Protocol { get; }
        public ICollection<X509Certificate2> TrustedCertificates { get; }

        /// <summary>
        /// ldapId arrives as an int and is widened to the long LdapId. The certificate collection
        /// is stored as the reference passed in.
        /// </summary>
        public LdapSynchronisationSettings(int ldapId,string host, ushort port, string baseDn, NetworkCredential cred, string protocol, ICollection<X509Certificate2> certs)
        {
            LdapId = ldapId;
            Host = host;
            Port = port;
            BaseDn = baseDn;
            Credential = cred;
            Protocol = protocol;
            TrustedCertificates = certs;
        }
    }
}

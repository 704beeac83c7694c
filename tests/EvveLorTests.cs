using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using EvveLor;
using Newtonsoft.Json.Linq;
using Welnevik.DistinguishedNameParser;
using Xunit;

namespace Tests
{
    public class EvveLorTests
    {
        static DistinguishedName Dn(string dn) => DistinguishedName.Parse(dn);

        static AdItem Container(string dn, string guid, string parentGuid, ContainerType type = ContainerType.Ou) =>
            new AdItem(dn.Split(',')[0].Split('=')[1], Dn(dn), guid, parentGuid, type);

        [Fact]
        public void ContainerTypeComesFromObjectClass()
        {
            Assert.Equal(ContainerType.Ou, LdapContainer.GetContainerType(new DirectoryAttribute("objectClass", "top", "organizationalUnit", "container")));
            Assert.Equal(ContainerType.Container, LdapContainer.GetContainerType(new DirectoryAttribute("objectClass", "top", "container")));
            Assert.Equal(ContainerType.Container, LdapContainer.GetContainerType(new DirectoryAttribute("objectClass", "top", "builtinDomain")));
            Assert.Equal(ContainerType.Unknown, LdapContainer.GetContainerType(new DirectoryAttribute("objectClass", "top", "domain", "domainDNS")));
            Assert.Throws<ArgumentNullException>(() => LdapContainer.GetContainerType(null));
        }

        [Fact]
        public void RelationshipsLinkChildrenToKnownParentsOnly()
        {
            var root = Container("DC=lab,DC=local", "R", null, ContainerType.Unknown);
            var sales = Container("OU=Sales,DC=lab,DC=local", "S", "R");
            var europe = Container("OU=Europe,OU=Sales,DC=lab,DC=local", "E", "S");
            var stray = Container("OU=Stray,OU=Gone,DC=lab,DC=local", "X", "GONE");
            var containers = new[] { root, sales, europe, stray }.ToDictionary(c => c.Guid);

            var relations = LdapContainer.BuildRelationships(containers, containers);
            Assert.Equal(new[] { "E" }, relations["S"]);
            Assert.Equal(new[] { "S" }, relations["R"]);
            Assert.Equal(2, relations.Count);

            // A passed-in map is extended, and no parents leaves it as it was.
            var user = new User(Dn("CN=Ann,OU=Europe,OU=Sales,DC=lab,DC=local"), "U", "E", "", "ann", "", "", "", "", "", "", "", "", "", "", "");
            var users = new Dictionary<string, User> { ["U"] = user };
            Assert.Same(relations, LdapContainer.BuildRelationships(users, containers, relations));
            Assert.Equal(new[] { "E", "U" }, relations["S"].Concat(relations["E"]).OrderBy(g => g));
            Assert.Empty(LdapContainer.BuildRelationships(users, new Dictionary<string, AdItem>()));
        }

        [Fact]
        public void GroupMembershipsMatchMembersByDn()
        {
            var admins = new Group("Admins", Dn("CN=Admins,DC=lab,DC=local"), "G1", "R", new[] { Dn("cn=ann,ou=sales,dc=lab,dc=local"), Dn("CN=Nobody,DC=lab,DC=local"), Dn("CN=Staff,DC=lab,DC=local") });
            var staff = new Group("Staff", Dn("CN=Staff,DC=lab,DC=local"), "G2", "R", Enumerable.Empty<DistinguishedName>());
            var groups = new Dictionary<string, Group> { ["G1"] = admins, ["G2"] = staff };
            var ann = new User(Dn("CN=Ann,OU=Sales,DC=lab,DC=local"), "U1", "S", "", "ann", "", "", "", "", "", "", "", "", "", "", "");

            var members = Group.BuildMemberships(groups, new Dictionary<string, User> { ["U1"] = ann });
            Assert.Equal(new[] { "U1" }, members["G1"]);
            Assert.False(members.ContainsKey("G2"));
            members = Group.BuildMemberships(groups, groups, members);
            Assert.Equal(new[] { "G2", "U1" }, members["G1"].OrderBy(g => g));

            var sameMembersOtherOrder = new Group("admins", Dn("CN=Admins,DC=lab,DC=local"), "G1", "R", admins.Members.Reverse());
            Assert.True(admins.ExactlyEquals(sameMembersOtherOrder));
            Assert.False(admins.ExactlyEquals(new Group("Admins", admins.Dn, "G1", "R", new[] { Dn("CN=Staff,DC=lab,DC=local") })));
        }

        /// <summary>The binary form AD gives a SID such as S-1-5-21-...-515.</summary>
        static byte[] Sid(params uint[] subAuthorities) =>
            new byte[] { 1, (byte)subAuthorities.Length, 0, 0, 0, 0, 0, 5 }.Concat(subAuthorities.SelectMany(BitConverter.GetBytes)).ToArray();

        [Fact]
        public void DefaultComputerGroupsAreRecognisedBySid()
        {
            Assert.True(Group.IsDefaultComputerGroupSid(new(Sid(21, 1004336348, 1177238915, 682003330, 515), 0)));
            Assert.True(Group.IsDefaultComputerGroupSid(new(Sid(21, 1004336348, 1177238915, 682003330, 516), 0)));
            Assert.True(Group.IsDefaultComputerGroupSid(new(Sid(9), 0)));
            Assert.False(Group.IsDefaultComputerGroupSid(new(Sid(21, 1004336348, 1177238915, 682003330, 512), 0)));
            Assert.False(Group.IsDefaultComputerGroupSid(new(Sid(32, 515), 0)));
            Assert.Throws<ArgumentNullException>(() => Group.IsDefaultComputerGroupSid(null));
        }

        [Fact]
        public void ContainerRecordsReadBackAndCompareExactly()
        {
            var record = new Dictionary<string, string>
            {
                ["id"] = "7", ["domain_id"] = "1", ["name"] = "Sales", ["dn"] = "OU=Sales,DC=lab,DC=local", ["guid"] = "AB",
                ["type"] = "2", ["full_path"] = "lab.local/Sales", ["parent_guid"] = "R",
            };
            var item = AdItem.FromRecord(record, null);
            Assert.Equal(ContainerType.Ou, item.ContainerType);
            Assert.True(item.ExactlyEquals(Container("OU=Sales,DC=lab,DC=local", "AB", "R")));
            Assert.False(item.ExactlyEquals(Container("OU=Sales2,DC=lab,DC=local", "AB", "R")));
            Assert.False(item.ExactlyEquals(Container("OU=Sales,DC=lab,DC=local", "AB", "OTHER")));
            Assert.False(item.ExactlyEquals(Container("OU=Sales,DC=lab,DC=local", "AB", "R", ContainerType.Container)));

            record["parent_guid"] = "";
            Assert.Null(AdItem.FromRecord(record, null).ParentGuid);
        }

        [Fact]
        public void DasMessagesHaveTheShapeOfEachOperation()
        {
            var das = new DASConnection();
            var fields = new Dictionary<string, object> { ["host"] = "pc1", ["domain_id"] = 3 };
            JObject Json(string operation, string model, string id, int flag = 0) =>
                JObject.Parse(das.createJsonFromMessage(new DASMessage { operation = operation, model = model, id = id, vdom = "WELNEVIK_root", flag = flag }, fields));

            var update = Json("UPDATE", "DEVICES", "12");
            Assert.Equal("12", (string)update["id"]);
            Assert.Equal("WELNEVIK_root", (string)update["vdom"]);
            Assert.Equal("pc1", (string)JObject.Parse((string)update["jsonData"])["host"]);
            var multiple = Json("UPDATE_MULTIPLE_BY_STR_ID", "GALDAVIA_CLIENT", "[\"a\",\"b\"]");
            Assert.Equal(new[] { "a", "b" }, multiple["ids"].Values<string>());
            Assert.Equal(3, (int)JObject.Parse((string)multiple["jsonData"])["domain_id"]);
            var delete = Json("DELETE_MULTIPLE_BY_INT_ID", "DOMAIN_DEVICES", "[\"4\"]");
            Assert.Equal("{}", (string)delete["jsonData"]);
            Assert.Null(delete["flag"]);
            Assert.Equal(1, (int)Json("DELETE_MULTIPLE_BY_INT_ID", "FCT_USERS", "[\"4\"]", 1)["flag"]);
            Assert.Equal("9", (string)Json("GET", "DEVICES", "9")["id"]);
            Assert.Equal("", das.createJsonFromMessage(new DASMessage { operation = "DROP", model = "DEVICES" }, fields));
            Assert.EndsWith("}\n", das.createJsonFromMessage(new DASMessage { operation = "GET", model = "DEVICES" }, fields));
        }

        [Fact]
        public void DasIdsAreSentInBatchesOfAThousand()
        {
            var das = new DASConnection();
            var ids = new HashSet<string>(Enumerable.Range(1, 2500).Select(i => i.ToString()));
            var batches = das.createMultipleMessageInBatches(ids).Select(JArray.Parse).ToList();
            Assert.Equal(new[] { 500, 1000, 1000 }, batches.Select(b => b.Count).OrderBy(c => c));
            Assert.Equal(ids.OrderBy(i => i), batches.SelectMany(b => b.Values<string>()).OrderBy(i => i));
            Assert.Throws<ArgumentNullException>(() => das.createMultipleMessageInBatches(new HashSet<string>()));
        }

        [Fact]
        public void CertificatesAreReadFromPemChainsAndDer()
        {
            X509Certificate2 Make(string name)
            {
                using var key = ECDsa.Create();
                return new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
            }
            var (a, b) = (Make("A"), Make("B"));
            string chain = "junk\n" + a.ExportCertificatePem() + "\r\n" + b.ExportCertificatePem() + "\n";
            Assert.Equal(new[] { a.Thumbprint, b.Thumbprint }, CertificateHelpers.ParseCertificates(Encoding.ASCII.GetBytes(chain)).Select(c => c.Thumbprint));
            Assert.Equal(a.Thumbprint, CertificateHelpers.ParseCertificates(a.RawData).Single().Thumbprint);

            string noFooter = a.ExportCertificatePem().Replace("-----END CERTIFICATE-----", "");
            Assert.Throws<FormatException>(() => CertificateHelpers.ParseCertificates(Encoding.ASCII.GetBytes(noFooter)));
        }

        [Fact]
        public void DatabaseNamesFollowTheSite()
        {
            Assert.Equal("WELNEVIK", Database.GetWelnevikDatabaseName(null));
            Assert.Equal("WELNEVIK_root", Database.GetWelnevikDatabaseName("root"));
            Assert.Throws<FormatException>(() => Database.GetWelnevikDatabaseName(""));
            Assert.Throws<FormatException>(() => Database.GetWelnevikDatabaseName("a];DROP"));
        }

        [Fact]
        public void CanonicalNamesAndGuidFilters()
        {
            Assert.Equal("lab.local/", LdapHelpers.GetCanonicalName(Dn("DC=lab,DC=local")));
            Assert.Equal("lab.local/Sales/Europe", LdapHelpers.GetCanonicalName(Dn("OU=Europe,OU=Sales,DC=lab,DC=local")));
            Assert.Equal("lab.local/Users/Doe, Jane", LdapHelpers.GetCanonicalName(Dn("CN=Doe\\, Jane,CN=Users,DC=lab,DC=local")));

            var guid = Guid.NewGuid();
            string hex = Service.ByteArrayToHexString(guid.ToByteArray());
            string filter = LdapHelpers.GetObjectGuidFilter(hex, true);
            Assert.Equal("(objectGUID=" + string.Concat(guid.ToByteArray().Select(x => "\\" + x.ToString("X2"))) + ")", filter);
            Assert.Equal(filter, LdapHelpers.GetObjectGuidFilter(guid.ToString(), false));
        }

        [Fact]
        public void SyncThreadsWorkOnlyForLiveLdaps()
        {
            Exception other = null;
            var thread = new System.Threading.Thread(() => other = Record.Exception(LdapHelpers.AssertThreadLdapExists));
            thread.Start();
            thread.Join();
            Assert.IsType<InvalidOperationException>(other);

            LdapHelpers.SetThreadLdapId(Service.WorkZone.Ldap, 77);
            Assert.Throws<InvalidOperationException>(LdapHelpers.AssertThreadLdapExists);
            Service.LiveLdapIds[77] = "77";
            LdapHelpers.AssertThreadLdapExists();
            // A computer worker that ends frees the named slot; the LDAP's other threads keep their id.
            System.Threading.Thread.FreeNamedDataSlot("SyncToken");
            LdapHelpers.AssertThreadLdapExists();
            Service.LiveLdapIds.TryRemove(77, out _);
            Assert.Throws<InvalidOperationException>(LdapHelpers.AssertThreadLdapExists);
        }
    }
}

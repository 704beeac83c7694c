using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using EvveLor;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using Welnevik.DistinguishedNameParser;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Database.cs as EvveLor calls it, on databases made from the SQL Server stand-in's schema.sql in
    /// FCEMS/ beside the tests (Config.DbServer's default ".\FCEMS").
    /// </summary>
    [Collection("FCEMS databases")]
    public class DatabaseTests
    {
        static readonly string Folder = Path.Combine(AppContext.BaseDirectory, "FCEMS");

        /// <summary>Makes FCEMS/name.db anew from schema.sql; returns a Database on it, connected, for LDAP 1.</summary>
        static Database MakeDb(string name)
        {
            Directory.CreateDirectory(Folder);
            SqliteConnection.ClearAllPools();
            File.Delete(Path.Combine(Folder, name + ".db"));
            Exec(name, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")));
            LdapHelpers.SetThreadLdapId(Service.WorkZone.Ldap, 1);
            Service.LiveLdapIds[1] = "1";
            var db = new Database(name);
            db.Connect();
            return db;
        }

        /// <summary>Runs SQL on FCEMS/name.db with @p0, @p1... bound to the values; returns the rows as "a|b" lines.</summary>
        static string Exec(string name, string sql, params object[] values) => Tools.Sql(Path.Combine(Folder, name + ".db"), sql, values);

        /// <summary>A DAS on a free local port, named in WELNEVIK's daemon_ports; answers each line with Reply.</summary>
        sealed class Das : IDisposable
        {
            readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            readonly List<TcpClient> clients = new List<TcpClient>();
            public readonly List<string> Received = new List<string>();
            public string Reply = "{}";

            public Das()
            {
                listener.Start();
                MakeDb("WELNEVIK").Dispose();
                Exec("WELNEVIK", "INSERT INTO daemon_ports (name, port) VALUES ('WELNEVIK_DAS', @p0)", ((IPEndPoint)listener.LocalEndpoint).Port);
                Task.Run(async () =>
                {
                    while (true)
                    {
                        var client = await listener.AcceptTcpClientAsync();
                        lock (clients) clients.Add(client);
                        _ = Task.Run(() =>
                        {
                            using var reader = new StreamReader(client.GetStream());
                            for (string line; (line = reader.ReadLine()) != null;)
                            {
                                lock (Received) Received.Add(line);
                                client.GetStream().Write(Encoding.UTF8.GetBytes(Reply + "\n"));
                            }
                        });
                    }
                });
            }

            /// <summary>Drops every connection with a reset, as a DAS that went away does.</summary>
            public void Reset()
            {
                lock (clients)
                    foreach (var client in clients)
                    {
                        client.Client.LingerState = new LingerOption(true, 0);
                        client.Close();
                    }
            }

            public void Dispose() => listener.Stop();
        }

        [Fact]
        public void SyncBookkeeping()
        {
            using var db = MakeDb("WELNEVIK_sync");
            Exec("WELNEVIK_sync", "INSERT INTO ldap (id, enumerating, error_msg, ldap_error_code) VALUES (1, 1, 'old', 5), (2, 1, 'old', 5);" +
                "INSERT INTO email_alert_types (type, enabled) VALUES ('domain_sync_failure', 0)");
            db.ResetSync();
            Assert.Equal("0||0\n0||0", Exec("WELNEVIK_sync", "SELECT enumerating, error_msg, ldap_error_code FROM ldap"));

            db.StartSync("ldap", 1);
            db.UpdateLdapSyncProgress(1, 45);
            Assert.Equal("1|45|", Exec("WELNEVIK_sync", "SELECT enumerating, sync_progress, last_enumerated FROM ldap WHERE id = 1"));

            string error = new string('e', 300);
            db.EndSync("ldap", 1, error, 81);
            Assert.Equal("0|256|81|1", Exec("WELNEVIK_sync", "SELECT enumerating, length(error_msg), ldap_error_code, last_enumerated > datetime('now', '-1 minute') FROM ldap WHERE id = 1"));

            db.RecordLdapEmailAlert(1, error, 81);
            Assert.Equal("", Exec("WELNEVIK_sync", "SELECT * FROM ldap_sync_error_alert"));
            Exec("WELNEVIK_sync", "UPDATE email_alert_types SET enabled = 1");
            db.RecordLdapEmailAlert(1, error, 81);
            Assert.Equal("1|256|81", Exec("WELNEVIK_sync", "SELECT ldap_id, length(error_msg), error_code FROM ldap_sync_error_alert"));
        }

        [Fact]
        public void LdapsAreDueWhenNeverSyncedOrSyncMinsAgo()
        {
            using var db = MakeDb("WELNEVIK_due");
            using var key = ECDsa.Create();
            var cert = new CertificateRequest("CN=dc3", key, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1));
            Exec("WELNEVIK_due", "INSERT INTO ldap (id, host, port, basedn, user, pass, protocol, sync_mins, last_enumerated, cert_file) VALUES " +
                "(1, 'dc1', 389, 'DC=lab,DC=local', 'ann', 'secret', 'ldap', 60, NULL, NULL)," +
                "(2, 'dc2', 389, '', 'ann', 'secret', 'ldap', 60, datetime('now', '-10 minutes'), NULL)," +
                "(3, 'dc3', 636, '', 'ann', 'secret', 'ldaps', 60, datetime('now', '-2 hours'), @p0)", Encoding.ASCII.GetBytes(cert.ExportCertificatePem()));

            var ldaps = db.GetLdapsToSync();
            Assert.Equal(new long[] { 1, 3 }, ldaps.Select(l => l.LdapId));
            Assert.Equal(("dc1", (ushort)389, "DC=lab,DC=local", "ann", "secret", "ldap"),
                (ldaps[0].Host, ldaps[0].Port, ldaps[0].BaseDn, ldaps[0].Credential.UserName, ldaps[0].Credential.Password, ldaps[0].Protocol));
            Assert.Null(ldaps[0].TrustedCertificates);
            Assert.Equal(cert.Thumbprint, ldaps[1].TrustedCertificates.Single().Thumbprint);
        }

        [Fact]
        public void DomainRecordAndLogLevels()
        {
            using var db = MakeDb("WELNEVIK_dom");
            Assert.False(db.DoesDomainIdExist(1));
            Assert.Equal(Database.InvalidRecordId, db.GetDomainId("1", "lab.local"));
            db.UpdateDomainRecord(1, "lab.local", "lab.local", "lab", "", "AA");
            long id = db.GetDomainId("1", "lab.local");
            Assert.True(db.DoesDomainIdExist(1));
            db.UpdateDomainRecord(1, "corp.local", "Corp", "corp", "CORP", "BB");
            Assert.Equal(id, db.GetDomainId("1", "Corp"));
            Assert.Equal(Database.InvalidRecordId, db.GetDomainId("1", "lab.local"));
            Assert.Equal("1|Corp|corp.local|corp|CORP|BB", Exec("WELNEVIK_dom", "SELECT ldap_id, displayname, domain_name, rootName, netbiosname, GUID FROM domain"));

            Exec("WELNEVIK_dom", "INSERT INTO logsource (source_id, level) VALUES (2, 'Debug'), (1, '3')");
            Assert.Equal(LogLevel.Debug, db.GetLogLevel(LogSource.AdDaemon));
            Assert.Equal(LogLevel.Error, db.GetLogLevel(LogSource.EmsServer));
            Assert.Throws<InvalidDataException>(() => db.GetLogLevel(LogSource.Update));
        }

        static DistinguishedName Dn(string dn) => DistinguishedName.Parse(dn + ",DC=lab,DC=local");
        static AdItem Ou(string dn, string guid, string parent) => new AdItem(dn.Split(',')[0], Dn("OU=" + dn), guid, parent, ContainerType.Ou);
        static Computer Pc(string name, string guid, string parent, string office) =>
            new Computer(name, Dn("CN=" + name), guid, parent, "FR", "Paris", office, "Ann", name + "$", name + ".lab.local", "Windows", "", "10.0.0.1", "");
        static User Person(string name, string guid, string parent) =>
            new User(Dn("CN=" + name), guid, parent, "S-1-5-21-" + guid, name, name.ToUpper(), name + "@lab.local", "", "", "", "", "", "", "", "", "");
        static Dictionary<string, HashSet<string>> Rel(params (string Parent, string Child)[] pairs) =>
            pairs.GroupBy(p => p.Parent).ToDictionary(g => g.Key, g => g.Select(p => p.Child).ToHashSet());

        static string Records(List<Dictionary<string, string>> records, params string[] columns) =>
            string.Join("\n", records.Select(r => string.Join("|", columns.Select(c => r[c]))).OrderBy(r => r, StringComparer.Ordinal));

        [Fact]
        public void UpdateDomainAddsThenUpdatesMovesAndDeletes()
        {
            using var das = new Das();
            using var db = MakeDb("WELNEVIK_upd");
            db.UpdateDomainRecord(1, "lab.local", "lab.local", "lab", "", "R");
            long domain = db.GetDomainId("1", "lab.local");
            var root = new AdItem("lab", DistinguishedName.Parse("DC=lab,DC=local"), "R", null, ContainerType.Unknown);
            var sales = Ou("Sales", "S", "R");
            var europe = Ou("Europe,OU=Sales", "E", "S");
            var staff = new Group("Staff", Dn("CN=Staff"), "G", "R", new DistinguishedName[0]);
            var none = new Group[0];

            db.UpdateDomain(domain, new[] { root, sales, europe }, new AdItem[0], new AdItem[0], new[] { staff }, none, none,
                Rel(("R", "S"), ("S", "E"), ("R", "G")),
                new[] { Pc("WORKSTATION-SALES-01", "C1", "S", "Paris"), Pc("PC2", "C2", "E", "Paris") }, new Computer[0], new Computer[0], Rel(("S", "C1"), ("E", "C2")),
                new[] { Person("ann", "U1", "S"), Person("bob", "U2", "E") }, new User[0], new User[0], Rel(("S", "U1"), ("E", "U2"), ("G", "U1")), null);

            Assert.Equal("Europe|E|S\nSales|S|R\nlab|R|", Records(db.ReadContainerRecords(domain), "name", "guid", "parent_guid"));
            Assert.Equal("Staff|G", Records(db.ReadGroupRecords(domain), "name", "guid"));
            Assert.Equal("G|R|0", Records(db.ReadGroupParentRecords(domain), "child_guid", "parent_guid", "parent_type"));
            Assert.Equal("C1|WORKSTATION-SAL|S\nC2|PC2|E", Records(db.ReadComputerRecords(domain), "guid", "host", "parent_guid"));
            Assert.Equal("U1|ann|S|ANN\nU2|bob|E|BOB", Records(db.ReadUserRecords(1), "guid", "username", "parent_guid", "display_name"));
            Assert.Equal(new[] { "DEVICES UPDATE", "DEVICES UPDATE" }, das.Received.Select(m => $"{JObject.Parse(m)["model"]} {JObject.Parse(m)["operation"]}"));

            // ann goes (her client is online), bob's account is recreated under a new guid (a duplicate),
            // Sales goes, Europe moves under the root, PC2 goes and WORKSTATION-SALES-01 moves to Europe.
            string Id(string sql) => Exec("WELNEVIK_upd", sql);
            Exec("WELNEVIK_upd", "INSERT INTO clients (uid, user_id, online) SELECT 'fct-ann', id, 1 FROM Users WHERE guid = 'U1';" +
                "INSERT INTO client_users (uid, user_id) SELECT 'fct-bob', id FROM Users WHERE guid = 'U2';" +
                "UPDATE group_container SET policy = 7 WHERE guid = 'E'");
            string bob = Id("SELECT id FROM Users WHERE guid = 'U2'");
            das.Received.Clear();
            db.UpdateDomain(domain, new AdItem[0], new[] { Ou("Europe", "E", "R") }, new[] { sales }, none, none, none,
                Rel(("R", "E"), ("R", "G")),
                new Computer[0], new[] { Pc("WORKSTATION-SALES-01", "C1", "E", "Lyon") }, new[] { Pc("PC2", "C2", "E", "Paris") }, Rel(("E", "C1")),
                new[] { Person("bob", "U3", "E") }, new User[0], new[] { Person("ann", "U1", "S"), Person("bob", "U2", "E") }, Rel(("E", "U3")), null);
            db.RegenerateDomainComputed(domain, null);
            db.RepropagateDomainAndFctPolicies(domain, new AdItem[0], new AdItem[0], null);

            Assert.Equal("Europe|E|R\nlab|R|", Records(db.ReadContainerRecords(domain), "name", "guid", "parent_guid"));
            Assert.Equal("G|R|0", Records(db.ReadGroupParentRecords(domain), "child_guid", "parent_guid", "parent_type"));
            Assert.Equal("C1|Lyon|E", Records(db.ReadComputerRecords(domain), "guid", "office", "parent_guid"));
            Assert.Equal("U3|bob|E", Records(db.ReadUserRecords(1), "guid", "username", "parent_guid"));
            string bob3 = Id("SELECT id FROM Users WHERE guid = 'U3'");
            Assert.Equal("fct-bob|" + bob3, Id("SELECT uid, user_id FROM client_users"));
            Assert.Equal("2|1|1|1|7", Id("SELECT container_count, group_count, device_count, user_count, (SELECT policy FROM Devices) FROM domain_computed"));

            var sent = das.Received.Select(JObject.Parse).ToList();
            Assert.Equal(new[] { "DEVICES UPDATE", "DOMAIN_DEVICES DELETE_MULTIPLE_BY_INT_ID", "GALDAVIA_CLIENT UPDATE_MULTIPLE_BY_STR_ID",
                "GALDAVIA_CLIENT UPDATE_MULTIPLE_BY_STR_ID", "FCT_USERS DELETE_MULTIPLE_BY_INT_ID", "FCT_USERS UPDATE", "FCT_USERS UPDATE" },
                sent.Select(m => $"{m["model"]} {m["operation"]}"));
            Assert.Equal("1", (string)JObject.Parse((string)sent[2]["jsonData"])["deregister"]);
            Assert.Equal(new[] { "fct-ann" }, sent[3]["ids"].Values<string>());
            Assert.Equal(new[] { bob }, sent[4]["ids"].Values<string>());
            Assert.Equal(new[] { $"fct-bob::0::{bob}", $"fct-bob::{bob}::0" }, sent.Skip(5).Select(m => (string)m["id"]));
        }

        [Fact]
        public void DasRepliesDecideExecuteCmd()
        {
            using var das = new Das();
            var conn = new DASConnection();
            var msg = new DASMessage { model = "DEVICES", operation = "UPDATE", id = "5", vdom = "WELNEVIK_x" };
            var fields = new Dictionary<string, object> { ["host"] = "pc1" };
            var output = new Dictionary<string, object>();

            das.Reply = "{\"id\": 5, \"host\": \"pc1\"}";
            Assert.True(conn.executeCmd(msg, fields, ref output));
            Assert.Equal("pc1", output["host"]);
            Assert.Equal("pc1", (string)JObject.Parse((string)JObject.Parse(das.Received.Single())["jsonData"])["host"]);

            das.Reply = "{}";
            Assert.False(conn.executeCmd(msg, fields, ref output));
            das.Reply = "{\"error\": \"no such id\"}";
            Assert.False(conn.executeCmd(msg, fields, ref output));
            Assert.Equal("no such id", output["error"]);
            Assert.Equal(3, das.Received.Count);

            // A command on a connection the DAS has dropped is sent again on a new one.
            das.Reset();
            System.Threading.Thread.Sleep(200);
            das.Reply = "{\"id\": 5}";
            Assert.True(conn.executeCmd(msg, fields, ref output));
            Assert.Equal(4, das.Received.Count);
        }
    }
}

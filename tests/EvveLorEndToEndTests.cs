using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EvveLor;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The real EvveLor process (dotnet EvveLor.dll -d, from a copy of its build folder) against the
    /// lab's Samba AD and Redis that scripts/services.sh starts, with its own DAS stand-in process and
    /// its own databases made from the SQL Server stand-in's schema.sql.
    /// </summary>
    sealed class Lab : IDisposable
    {
        public const string BaseDn = "DC=lab,DC=local";
        static readonly string ServicesScript = File.ReadAllText(Path.Combine(Tools.Root, "scripts", "services.sh"));
        public static readonly string AdminPassword = Regex.Match(ServicesScript, "ADMIN_PASS='([^']*)'").Groups[1].Value;
        public static readonly string CaFile = Path.Combine(Tools.Root, "run", "tls", "ca.pem");

        public readonly string Dir = Tools.TempDir();
        public readonly List<string> Das = new List<string>();
        public readonly List<string> Output = new List<string>();
        readonly List<Process> processes = new List<Process>();

        public Lab(string protocol, int port, string baseDn, string password = null)
        {
            string bin = Path.Combine(Tools.Root, "EvveLor", "bin", "Debug", "net10.0");
            foreach (string file in Directory.GetFiles(bin, "*", System.IO.SearchOption.AllDirectories).Where(f => !f.Contains("/FCEMS/") && !f.Contains("/logs/")))
            {
                string target = Path.Combine(Dir, Path.GetRelativePath(bin, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Directory.CreateDirectory(Path.Combine(Dir, "logs"));
            Directory.CreateDirectory(Path.Combine(Dir, "FCEMS"));
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int dasPort = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Start(Das, Path.Combine(Tools.Root, "stubs", "Das", "bin", "Debug", "net10.0"), "Das.dll", dasPort.ToString());
            WaitFor(() => Listening(dasPort), "the DAS stand-in to listen");

            Sql("WELNEVIK", File.ReadAllText(Path.Combine(Dir, "schema.sql")) + "INSERT INTO logsource (source_id, level) VALUES (2, 'Info');" +
                "INSERT INTO daemon_ports (name, port) VALUES ('WELNEVIK_DAS', @p0)", dasPort);
            AddSite("root", protocol, port, baseDn, password);
        }

        /// <summary>Adds a site whose database holds one ldap row, with the lab's CA as its cert_file.</summary>
        public void AddSite(string site, string protocol, int port, string baseDn, string password = null)
        {
            Sql("WELNEVIK", "INSERT INTO vdom (name) VALUES (@p0)", site);
            Sql("WELNEVIK_" + site, File.ReadAllText(Path.Combine(Dir, "schema.sql")) + "INSERT INTO email_alert_types (type, enabled) VALUES ('domain_sync_failure', 1);" +
                "INSERT INTO ldap (id, host, port, basedn, user, pass, protocol, cert_file, sync_mins) VALUES (1, '127.0.0.1', @p0, @p1, 'Administrator@lab.local', @p2, @p3, @p4, 60)",
                port, baseDn, password ?? AdminPassword, protocol, File.ReadAllBytes(CaFile));
        }

        Process Start(List<string> lines, string dir, params string[] args)
        {
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in args)
                info.ArgumentList.Add(arg);
            var process = new Process { StartInfo = info };
            DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            process.OutputDataReceived += add;
            process.ErrorDataReceived += add;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            processes.Add(process);
            return process;
        }

        static bool Listening(int port)
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>Starts EvveLor in console mode, or in service mode without -d.</summary>
        public Process StartEvveLor(List<string> output = null, bool serviceMode = false) =>
            serviceMode ? Start(output ?? Output, Dir, "EvveLor.dll") : Start(output ?? Output, Dir, "EvveLor.dll", "-d");

        /// <summary>Waits for a process to end; returns its exit code.</summary>
        public int WaitForExit(Process process)
        {
            WaitFor(() => process.HasExited, "EvveLor to end");
            process.WaitForExit();
            return process.ExitCode;
        }

        /// <summary>Waits for the count-th end of a sync (finished or failed) on EvveLor's console.</summary>
        public void WaitForSync(int count) =>
            WaitFor(() => Lines(Output).Count(l => l.Contains("Finished enumeration of") || l.Contains("Failed to enumerate")) >= count, $"sync {count}");

        public static List<string> Lines(List<string> lines)
        {
            lock (lines) return lines.ToList();
        }

        public void WaitFor(Func<bool> condition, string what)
        {
            var watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed > TimeSpan.FromSeconds(40))
                    throw new TimeoutException($"Gave up waiting for {what}. EvveLor said:\n" + string.Join("\n", Lines(Output)));
                Thread.Sleep(200);
            }
        }

        /// <summary>Makes the sites' LDAPs due and asks for a scan at once, as the README says.</summary>
        public void Refresh(IEnumerable<string> sites = null)
        {
            foreach (string site in sites ?? new[] { "root" })
                Sql("WELNEVIK_" + site, "UPDATE ldap SET last_enumerated = NULL");
            new NotificationHelper().SendNotification(NotificationHelper.EvveLorRefreshEvent, "now");
        }

        /// <summary>Runs SQL on FCEMS/db.db with @p0, @p1... bound; returns the rows as "a|b" lines.</summary>
        public string Sql(string db, string sql, params object[] values) => Tools.Sql(Path.Combine(Dir, "FCEMS", db + ".db"), sql, values);

        /// <summary>The DAS stand-in's messages of that model and operation.</summary>
        public List<string> DasMessages(string model, string operation) =>
            Lines(Das).Where(l => l.StartsWith("<- ") && l.Contains($"\"operation\": \"{operation}\", \"model\": \"{model}\"")).ToList();

        public static LdapConnection ConnectToDirectory()
        {
            var connection = new LdapConnection(new LdapDirectoryIdentifier("127.0.0.1", 389), new NetworkCredential("Administrator@lab.local", AdminPassword), AuthType.Basic);
            connection.SessionOptions.ProtocolVersion = 3;
            connection.Bind();
            return connection;
        }

        public static void Add(LdapConnection ad, string dn, params (string Name, string Value)[] attributes) =>
            ad.SendRequest(new AddRequest(dn, attributes.Select(a => new DirectoryAttribute(a.Name, a.Value)).ToArray()));

        public static void Rename(LdapConnection ad, string dn, string newRdn) =>
            ad.SendRequest(new ModifyDNRequest(dn, dn.Substring(dn.IndexOf(',') + 1), newRdn));

        /// <summary>Deletes an entry and everything under it.</summary>
        public static void DeleteTree(LdapConnection ad, string dn)
        {
            var request = new DeleteRequest(dn);
            request.Controls.Add(new TreeDeleteControl());
            ad.SendRequest(request);
        }

        public void Dispose()
        {
            foreach (var process in processes)
            {
                try { process.Kill(true); process.WaitForExit(); } catch (InvalidOperationException) { }
            }
        }
    }

    /// <summary>A TCP relay to the lab's LDAP on 389 that, after Hold, keeps every request naming "computer" until Release.</summary>
    sealed class LdapRelay : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly ManualResetEventSlim released = new ManualResetEventSlim(true);
        public readonly ManualResetEventSlim Held = new ManualResetEventSlim();
        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public LdapRelay()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    var server = new TcpClient();
                    await server.ConnectAsync(IPAddress.Loopback, 389);
                    _ = Task.Run(() => Pump(client, server, true));
                    _ = Task.Run(() => Pump(server, client, false));
                }
            });
        }

        void Pump(TcpClient from, TcpClient to, bool requests)
        {
            var buffer = new byte[65536];
            try
            {
                for (int n; (n = from.GetStream().Read(buffer)) > 0;)
                {
                    if (requests && !released.IsSet && Encoding.ASCII.GetString(buffer, 0, n).Contains("computer"))
                    {
                        Held.Set();
                        released.Wait();
                    }
                    to.GetStream().Write(buffer, 0, n);
                }
            }
            catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
            to.Close();
        }

        public void Hold()
        {
            Held.Reset();
            released.Reset();
        }

        public void Release() => released.Set();

        public void Dispose()
        {
            released.Set();
            listener.Stop();
        }
    }

    [CollectionDefinition("EvveLor process", DisableParallelization = true)]
    public class EvveLorProcessCollection
    {
    }

    [Collection("EvveLor process")]
    public class EvveLorEndToEndTests
    {
        static readonly string Tag = "E2E" + Guid.NewGuid().ToString("N").Substring(0, 6);

        static (string, string)[] UserAttributes(string name) =>
            new[] { ("objectClass", "user"), ("sAMAccountName", name), ("displayName", name), ("userAccountControl", "544") };

        static (string, string)[] ComputerAttributes(string name) =>
            new[] { ("objectClass", "computer"), ("sAMAccountName", name + "$"), ("userAccountControl", "4096"), ("operatingSystem", "Windows 11 Pro") };

        [Fact]
        public void SyncsTheDirectoryThenItsChanges()
        {
            string ou = $"OU={Tag},{Lab.BaseDn}", inner = $"OU=Inner,{ou}";
            using var ad = Lab.ConnectToDirectory();
            Lab.Add(ad, ou, ("objectClass", "organizationalUnit"));
            Lab.Add(ad, inner, ("objectClass", "organizationalUnit"));
            string gone = Tag + "g", again = Tag + "a", stays = Tag + "s";
            Lab.Add(ad, $"CN={gone},{inner}", UserAttributes(gone));
            Lab.Add(ad, $"CN={again},{ou}", UserAttributes(again));
            Lab.Add(ad, $"CN={stays},{inner}", UserAttributes(stays));
            Lab.Add(ad, $"CN={Tag}PC1,{inner}", ComputerAttributes(Tag + "PC1"));
            Lab.Add(ad, $"CN={Tag}PC3,{ou}", ComputerAttributes(Tag + "PC3").Append(("physicalDeliveryOfficeName", "Paris")).ToArray());
            Lab.Add(ad, $"CN={Tag}PC4,{ou}", ComputerAttributes(Tag + "PC4").Append(("networkAddress", "10.0.0.1")).ToArray());
            try
            {
                using var lab = new Lab("ldap", 389, Lab.BaseDn);
                lab.StartEvveLor();
                lab.WaitForSync(1);

                Assert.Equal("100||0|0|1", lab.Sql("WELNEVIK_root", "SELECT sync_progress, error_msg, ldap_error_code, enumerating, last_enumerated IS NOT NULL FROM ldap"));
                Assert.Equal("lab.local|lab.local|" + Lab.BaseDn, lab.Sql("WELNEVIK_root", "SELECT d.displayname, d.domain_name, l.basedn FROM domain d JOIN ldap l ON l.id = d.ldap_id"));
                string containers = lab.Sql("WELNEVIK_root", "SELECT full_path FROM group_container WHERE type IN (0, 2, 3) ORDER BY full_path");
                Assert.Contains("lab.local/\n", containers);
                Assert.Contains("lab.local/Sales/Europe", containers);
                Assert.Contains("lab.local/Users", containers);
                Assert.DoesNotContain("System", containers);
                string groups = lab.Sql("WELNEVIK_root", "SELECT name FROM group_container WHERE type = 4");
                Assert.Contains("Sales Staff", groups);
                Assert.DoesNotContain("Newsletter", groups);
                Assert.DoesNotContain("Domain Computers", groups);
                Assert.Equal("Europe Staff\nalice\nbob", lab.Sql("WELNEVIK_root",
                    "SELECT m.name FROM group_container g JOIN group_container_parents p ON p.parent_id = g.id JOIN group_container m ON m.id = p.group_container_id WHERE g.name = 'Sales Staff' " +
                    "UNION SELECT u.name FROM group_container g JOIN group_container_users_parents p ON p.group_container_id = g.id JOIN Users u ON u.id = p.user_id WHERE g.name = 'Sales Staff' ORDER BY 1"));
                string users = lab.Sql("WELNEVIK_root", "SELECT name, ext_name, email, office, city, country, manager, employee_id FROM Users ORDER BY name");
                Assert.Contains("alice|Alice Martin|alice@lab.local|Paris|Paris|FR|Bob Stone|E1001", users);
                Assert.DoesNotContain("dave", users);
                Assert.Equal($"{Tag}PC1|Microsoft Windows 11 Pro|Inner\n{Tag}PC3|Microsoft Windows 11 Pro|{Tag}\n{Tag}PC4|Microsoft Windows 11 Pro|{Tag}\nMAC01|Mac OS X 10.15|Sales\nWS01|Microsoft Windows 10 Pro|Europe", lab.Sql("WELNEVIK_root",
                    "SELECT d.host, d.os_version, c.name FROM Devices d JOIN group_container c ON c.id = d.group_container_id WHERE d.host <> 'VM' ORDER BY d.host"));
                Assert.Equal("ws01.lab.local|Paris|Alice Martin", lab.Sql("WELNEVIK_root", "SELECT dnshostname, office, owner FROM Devices WHERE host = 'WS01'"));
                Assert.Equal("10.0.0.1", lab.Sql("WELNEVIK_root", "SELECT ip_addr FROM Devices WHERE host = @p0", Tag + "PC4"));
                Assert.Equal(lab.Sql("WELNEVIK_root", "SELECT count(*) FROM Devices"), lab.DasMessages("DEVICES", "UPDATE").Count.ToString());

                // Clients and their users on the accounts that will go.
                string goneId = lab.Sql("WELNEVIK_root", "SELECT id FROM Users WHERE name = @p0", gone), againId = lab.Sql("WELNEVIK_root", "SELECT id FROM Users WHERE name = @p0", again);
                lab.Sql("WELNEVIK_root", "INSERT INTO clients (uid, user_id, online) VALUES ('CL1', @p0, 1); INSERT INTO client_users (uid, user_id) VALUES ('CL1', @p0), ('CL2', @p1)", goneId, againId);
                string pc1Id = lab.Sql("WELNEVIK_root", "SELECT id FROM Devices WHERE host = @p0", Tag + "PC1");
                string innerGuid = lab.Sql("WELNEVIK_root", "SELECT guid FROM group_container WHERE name = 'Inner'");

                ad.SendRequest(new DeleteRequest($"CN={gone},{inner}"));
                ad.SendRequest(new DeleteRequest($"CN={again},{ou}"));
                Lab.Add(ad, $"CN={again},{ou}", UserAttributes(again));
                ad.SendRequest(new DeleteRequest($"CN={Tag}PC1,{inner}"));
                Lab.Add(ad, $"CN={Tag}PC2,{ou}", ComputerAttributes(Tag + "PC2"));
                ad.SendRequest(new ModifyDNRequest($"CN={Tag}PC3,{ou}", inner, $"CN={Tag}PC3"));
                ad.SendRequest(new ModifyRequest($"CN={Tag}PC3,{inner}", DirectoryAttributeOperation.Replace, "physicalDeliveryOfficeName", "Lyon"));
                ad.SendRequest(new ModifyRequest($"CN={Tag}PC4,{ou}", DirectoryAttributeOperation.Replace, "networkAddress", "10.0.0.2"));
                Lab.Rename(ad, inner, "OU=Renamed");
                lab.Refresh();
                lab.WaitForSync(2);

                Assert.Equal("100|", lab.Sql("WELNEVIK_root", "SELECT sync_progress, error_msg FROM ldap"));
                Assert.Equal($"Renamed|OU=Renamed,{ou}|lab.local/{Tag}/Renamed", lab.Sql("WELNEVIK_root", "SELECT name, dn, full_path FROM group_container WHERE guid = @p0", innerGuid));
                Assert.Equal($"CN={stays},OU=Renamed,{ou}", lab.Sql("WELNEVIK_root", "SELECT dn FROM Users WHERE name = @p0", stays));
                Assert.Equal("", lab.Sql("WELNEVIK_root", "SELECT id FROM Users WHERE name = @p0", gone));
                string newAgainId = lab.Sql("WELNEVIK_root", "SELECT id FROM Users WHERE name = @p0", again);
                Assert.NotEqual(againId, newAgainId);
                Assert.Equal(newAgainId, lab.Sql("WELNEVIK_root", "SELECT user_id FROM client_users WHERE uid = 'CL2'"));
                Assert.Equal($"{Tag}PC2|{Tag}\n{Tag}PC3|Renamed\n{Tag}PC4|{Tag}", lab.Sql("WELNEVIK_root",
                    "SELECT d.host, c.name FROM Devices d JOIN group_container c ON c.id = d.group_container_id WHERE d.host LIKE @p0 ORDER BY d.host", Tag + "%"));
                Assert.Equal("Lyon", lab.Sql("WELNEVIK_root", "SELECT office FROM Devices WHERE host = @p0", Tag + "PC3"));
                Assert.Equal("10.0.0.2", lab.Sql("WELNEVIK_root", "SELECT ip_addr FROM Devices WHERE host = @p0", Tag + "PC4"));

                Assert.Contains($"\"ids\": [\"{pc1Id}\"]", Assert.Single(lab.DasMessages("DOMAIN_DEVICES", "DELETE_MULTIPLE_BY_INT_ID")));
                Assert.All(lab.DasMessages("GALDAVIA_CLIENT", "UPDATE_MULTIPLE_BY_STR_ID"), m => Assert.Contains("\"ids\": [\"CL1\"]", m));
                Assert.Equal(2, lab.DasMessages("GALDAVIA_CLIENT", "UPDATE_MULTIPLE_BY_STR_ID").Count);
                Assert.Contains($"\"{goneId}\"", Assert.Single(lab.DasMessages("FCT_USERS", "DELETE_MULTIPLE_BY_INT_ID")));
                var remaps = lab.DasMessages("FCT_USERS", "UPDATE");
                Assert.Contains(remaps, m => m.Contains($"\"id\": \"CL2::0::{againId}\"") && m.Contains($"machine_user_id\\\":{newAgainId}"));
                Assert.Contains(remaps, m => m.Contains($"\"id\": \"CL2::{againId}::0\"") && m.Contains($"auth_user_id\\\":{newAgainId}"));
                Assert.Contains(lab.DasMessages("DEVICES", "UPDATE"), m => m.Contains(Tag + "PC2"));
                Assert.Equal(2, lab.DasMessages("DEVICES", "UPDATE").Count(m => m.Contains(Tag + "PC3")));

                // A second instance, now that the first has worked a while, is still refused.
                var second = new List<string>();
                Assert.Equal(255, lab.WaitForExit(lab.StartEvveLor(second)));
                Assert.Contains(Lab.Lines(second), l => l.Contains("Another instance is running."));
            }
            finally
            {
                Lab.DeleteTree(ad, ou);
            }
        }
    

        [Fact]
        public void SyncsSitesAtOnceOverTlsWithOneCertificateAndFindsAnEmptyBaseDn()
        {
            const int Sites = 8, Rounds = 3;
            using var lab = new Lab("ldaps", 636, Lab.BaseDn);
            for (int i = 1; i < Sites; i++)
                lab.AddSite("site" + i, i % 2 == 0 ? "ldaps" : "STARTTLS", i % 2 == 0 ? 636 : 389, i == 1 ? "" : Lab.BaseDn);
            var sites = new[] { "root" }.Concat(Enumerable.Range(1, Sites - 1).Select(i => "site" + i)).ToList();
            lab.StartEvveLor();
            for (int round = 1; round <= Rounds; round++)
            {
                if (round > 1)
                    lab.Refresh(sites);
                lab.WaitForSync(round * Sites);
                foreach (string site in sites)
                {
                    Assert.Equal(site + "|100||0|" + Lab.BaseDn, lab.Sql("WELNEVIK_" + site, "SELECT @p0, sync_progress, error_msg, ldap_error_code, basedn FROM ldap", site));
                    Assert.Equal("MAC01", lab.Sql("WELNEVIK_" + site, "SELECT host FROM Devices WHERE host = 'MAC01'"));
                }
            }
        }

        [Fact]
        public void CtrlCDuringTheComputerSearchEndsTheSyncWithoutDeletions()
        {
            using var relay = new LdapRelay();
            using var lab = new Lab("ldap", relay.Port, Lab.BaseDn);
            var evveLor = lab.StartEvveLor();
            lab.WaitForSync(1);
            Assert.Equal("MAC01\nWS01", lab.Sql("WELNEVIK_root", "SELECT host FROM Devices WHERE host IN ('MAC01', 'WS01') ORDER BY host"));

            // Ctrl-C while the computers are searched: the sync ends without taking any computer as deleted.
            relay.Hold();
            lab.Refresh();
            lab.WaitFor(() => relay.Held.IsSet, "the computer search");
            Process.Start("kill", "-INT " + evveLor.Id).WaitForExit();
            lab.WaitFor(() => Lab.Lines(lab.Output).Any(l => l.Contains("waiting for enumerator threadpool")), "the worker to stop");
            relay.Release();
            lab.WaitFor(() => Lab.Lines(lab.Output).Any(l => l.Contains("threadpool is now idle")), "the sync to end");
            Assert.Contains(Lab.Lines(lab.Output), l => l.Contains("Failed to enumerate") && l.Contains("The service is stopping"));
            Assert.Equal("MAC01\nWS01", lab.Sql("WELNEVIK_root", "SELECT host FROM Devices WHERE host IN ('MAC01', 'WS01') ORDER BY host"));
        }

        [Fact]
        public void StopsInServiceModeWhileASyncRuns()
        {
            // A directory that takes the connection and never answers keeps the sync running.
            var silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            try
            {
                using var lab = new Lab("ldap", ((IPEndPoint)silent.LocalEndpoint).Port, Lab.BaseDn);
                var evveLor = lab.StartEvveLor(serviceMode: true);
                lab.WaitFor(() => Lab.Lines(lab.Output).Any(l => l.Contains("Starting enumeration")), "the sync to start");
                Process.Start("kill", "-TERM " + evveLor.Id).WaitForExit();
                Assert.Equal(0, lab.WaitForExit(evveLor));
                Assert.Contains(Lab.Lines(lab.Output), l => l.Contains("Service stopped"));
            }
            finally
            {
                silent.Stop();
            }
        }

        [Fact]
        public void RecordsFailuresAndTriesAgainAtTheNextScan()
        {
            using var lab = new Lab("ldap", 389, Lab.BaseDn, "wrong password");
            lab.StartEvveLor();
            // The row and the alert are written after the failure's log line.
            lab.WaitFor(() => lab.Sql("WELNEVIK_root", "SELECT count(*) FROM ldap_sync_error_alert") == "1", "alert 1");
            Assert.Equal("The supplied credential is invalid.|49|0", lab.Sql("WELNEVIK_root", "SELECT error_msg, ldap_error_code, enumerating FROM ldap"));

            // A host that does not answer.
            lab.Sql("WELNEVIK_root", "UPDATE ldap SET port = 1");
            lab.Refresh();
            lab.WaitFor(() => lab.Sql("WELNEVIK_root", "SELECT count(*) FROM ldap_sync_error_alert") == "2", "alert 2");
            Assert.Equal("The LDAP server is unavailable.|81|0", lab.Sql("WELNEVIK_root", "SELECT error_msg, ldap_error_code, enumerating FROM ldap"));
            Assert.Equal("1|The supplied credential is invalid.|49\n1|The LDAP server is unavailable.|81", lab.Sql("WELNEVIK_root", "SELECT ldap_id, error_msg, error_code FROM ldap_sync_error_alert ORDER BY id"));
            Assert.Contains("Failed to enumerate", lab.Sql("WELNEVIK_root", "SELECT group_concat(message) FROM log WHERE level = 3"));
        }

        [Fact]
        public void FindsARenamedBaseDnByItsGuid()
        {
            string ou = $"OU={Tag}b,{Lab.BaseDn}";
            using var ad = Lab.ConnectToDirectory();
            Lab.Add(ad, ou, ("objectClass", "organizationalUnit"));
            Lab.Add(ad, $"CN={Tag}b1,{ou}", UserAttributes(Tag + "b1"));
            string renamed = $"OU={Tag}c,{Lab.BaseDn}";
            try
            {
                using var lab = new Lab("ldap", 389, ou);
                lab.StartEvveLor();
                lab.WaitForSync(1);
                Assert.Equal($"{Tag}b|{Tag}b|{ou}", lab.Sql("WELNEVIK_root", "SELECT d.displayname, g.name, g.dn FROM domain d JOIN group_container g ON g.domain_id = d.id AND g.type = 2"));

                Lab.Rename(ad, ou, $"OU={Tag}c");
                lab.Refresh();
                lab.WaitForSync(2);
                Assert.Equal($"|{renamed}", lab.Sql("WELNEVIK_root", "SELECT error_msg, basedn FROM ldap"));
                Assert.Equal($"{Tag}c|{Tag}c|{renamed}", lab.Sql("WELNEVIK_root", "SELECT d.displayname, g.name, g.dn FROM domain d JOIN group_container g ON g.domain_id = d.id AND g.type = 2"));
                Assert.Equal($"CN={Tag}b1,{renamed}", lab.Sql("WELNEVIK_root", "SELECT dn FROM Users"));
            }
            finally
            {
                Lab.DeleteTree(ad, renamed);
            }
        }
    }
}

/*
 * Wraps one SQL Server connection to a named database and offers typed reads and writes for LDAP
 * sync bookkeeping, domain, container, device and user records, and log entries. Every command is
 * built on the shared Connection and the current Transaction, and runs through ExecuteSqlCommand,
 * which retries SqlExceptions and widens timeouts after timeout errors. Table-valued parameters
 * are filled from DataTables whose column layouts are fetched once per type or table name, cached,
 * and handed out as empty clones. UpdateDomain chains several stored procedures for containers,
 * devices and users, and forwards the rows they return to a DASConnection as messages, batching id
 * lists where many ids are involved. The constructor does not open the connection; Connect does,
 * and a StateChange handler reopens it after an unexpected close.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading;

namespace EvveLor
{
    /// <summary>
    /// Owns a single SqlConnection and an optional SqlTransaction, both released in Dispose, so one
    /// instance should be disposed by whoever created it.
    /// </summary>
    public sealed class Database : IDisposable
    {
        /// <summary>
        /// Reads the app setting on every access, so a changed config value takes effect for the
        /// next command built. The result is never below 30 seconds: a setting of "10" gives 30,
        /// "120" gives 120, and a missing setting converts from null to 0 and so gives 30. A
        /// non-numeric setting throws FormatException here.
        /// </summary>
        private int BulkInsertQueryTimeoutSecs
        {
            get
            {
                int timeout = Convert.ToInt32(ConfigurationManager.AppSettings["BulkInsertQueryTimeoutSecs"]);
                return Math.Max(timeout, 30);
            }
        }

        /// <summary>
        /// Holds the name passed to the constructor; GetLogLevel puts it in its error message.
        /// </summary>
        public string DatabaseName { get; }

        private string ConnectionString { get; }

        /// <summary>
        /// Created once in the constructor and shared by every command this class builds, so at
        /// most one active reader can exist on it at a time unless the connection string allows
        /// more.
        /// </summary>
        private SqlConnection Connection { get; }

        /// <summary>
        /// Every command this class creates is given this transaction, so when it is not null all
        /// statements run inside it.
        /// </summary>
        private SqlTransaction Transaction { get; set; } = null;

        /// <summary>
        /// Holds the same value as DatabaseName and is sent as the vdom field of every DASMessage
        /// built in UpdateDomain.
        /// </summary>
        private string Vdom { get; }

        private string TransactionName { get; set; } = null;

        /// <summary>
        /// Used to record which types of datatable we've already retrieved,
        /// they aren't expected to change over the life of this object.
        /// Stores empty DataTables with the appropriate column structure.
        /// </summary>
        private Dictionary<string, DataTable> dataTables = new Dictionary<string, DataTable>();

        /// <summary>
        /// Looks up the key in the dataTables cache; on a miss it runs columnFetchSql, which
        /// returns no rows but carries the column schema, and Load turns that schema into columns.
        /// The cached table is never handed out directly, so rows added by callers cannot leak into
        /// later calls.
        /// </summary>
        private DataTable GetDataTable(string key, string columnFetchSql)
        {
            DataTable dataTable;
            if (!dataTables.TryGetValue(key, out dataTable))
            {
                SqlCommand showDataTableCols = new SqlCommand(columnFetchSql, Connection);
                // A command on a connection that has a pending local transaction must be enlisted
                // in it, or SqlClient refuses to run it.
                showDataTableCols.Transaction = Transaction;
                dataTable = new DataTable();
                dataTable.Load(showDataTableCols.ExecuteReader());
                dataTables.Add(key, dataTable);
            }
            // Clone copies the column structure without any rows, giving each caller a fresh empty
            // table to fill.
            return dataTable.Clone();
        }

        /// <summary>
        /// Declares a table variable of the given user-defined table type and selects from it with
        /// a predicate that is never true, so only the type's columns come back. The type name is
        /// the cache key, so each type is queried at most once per instance.
        /// </summary>
        public DataTable GetDataTableForTableType(string dbTableType)
        {
            string cmd = $@"DECLARE @Table AS {dbTableType}
                                                             SELECT * FROM @TABLE WHERE 1 = 2 ";
            return GetDataTable(dbTableType, cmd);
        }

        /// <summary>
        /// FMTONLY ON makes the server return only column metadata for the SELECT, so no table rows
        /// are read. The table name is the cache key, shared with GetDataTableForTableType.
        /// </summary>
        public DataTable GetDataTableForTable(string dbTable)
        {
            string cmd = $"SET FMTONLY ON; SELECT * FROM {dbTable}; SET FMTONLY OFF;";
            return GetDataTable(dbTable, cmd);
        }

        public static string GetWelnevikDatabaseName(string vdom)
        {
            // A null vdom maps to the base database "WELNEVIK". Any other name becomes "WELNEVIK_" plus the
            // name.
            if (vdom == null)
            {
                return "WELNEVIK";
            }
            // The pattern requires at least one character and forbids '[', ']' and ';', so an
            // empty string fails and falls through to the FormatException. For example "root"
            // gives "WELNEVIK_root", while "a;b" throws.
            if (Regex.Match(vdom, @"^[^\[\];]+$").Success)
            {
                return $"WELNEVIK_{vdom}";
            }
            throw new FormatException($"VDOM must be an null to connect to WELNEVIK or a VDOM name matching the regex '^[\\[\\];]+$', was '{vdom}'.");
        }

        /// <summary>
        /// Instantiates a connection to the database.
        /// </summary>
        /// <param name="dbName">Name of the database to connect to</param>
        public Database(string dbName)
        {
            DatabaseName = dbName;
            // Only the connection string is built here; the connection stays closed until Connect
            // is called.
            var connString = ConnectionStringApi.GetDotNetConnectionString(dbName);

            Connection = new SqlConnection(connString);
            // Subscribes before any open, so every later Open-to-Closed transition on this
            // connection goes through ReopenClosedConnection.
            Connection.StateChange += ReopenClosedConnection;
            Vdom = dbName;
        }

        /// <summary>
        /// Unsubscribes first because disposing an open connection closes it, and the
        /// Open-to-Closed change would otherwise make the handler reopen the connection being
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            Connection.StateChange -= ReopenClosedConnection;
            // The transaction is disposed and cleared before the connection so it is released
            // while its connection still exists.
            if (Transaction != null) { Transaction.Dispose(); Transaction = null; }
            if (Connection != null) Connection.Dispose();
        }

        /// <summary>
        /// Reopen the connection if it was broken by something like an Execution Timeout.
        /// </summary>
        /// <param name="connection">The posting connection object</param>
        /// <param name="args">Args for the StateChange, which contain the changing states.</param>
        private void ReopenClosedConnection(object connection, StateChangeEventArgs args)
        {
            // Only a drop from Open to Closed is handled; the Closed-to-Open change raised by
            // Connect itself does not match, so reopening does not loop.
            if (args.OriginalState == ConnectionState.Open && args.CurrentState == ConnectionState.Closed)
            {
                // SqlTransaction.Connection becomes null once the transaction is no longer usable,
                // so a close during a transaction raises an error instead of silently continuing
                // on a fresh connection that has no transaction.
                if (Transaction != null && Transaction.Connection == null)
                {
                    throw new InvalidOperationException(
                        $"Connection closed while transaction {TransactionName} was in progress, so it's been rolled back.");
                }
                Connect();
            }
        }

        /// <summary>
        /// Opens the connection.
        /// </summary>
        public void Connect()
        {
            // SqlConnection.Open throws if the connection is already open, so this must be called
            // once after construction and is otherwise only reached through the reopen handler.
            Connection.Open();
        }

        /// <summary>
        /// Puts all LDAP records back in their initial state.
        /// Should be called when the service starts up.
        /// </summary>
        public void ResetSync()
        {
            // Reset all ldaps
            var sql = "UPDATE ldap SET enumerating=0, error_msg='', ldap_error_code=0";
            // The UPDATE has no WHERE clause, so every row in the ldap table is cleared of its
            // enumerating flag, error message and error code.
            using (var cmd = new SqlCommand(sql, Connection, Transaction))
            {
                ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Marks the given row in the `table` as currently syncing.
        /// </summary>
        /// <param name="table">The name of the table.</param>
        /// <param name="ldapId">The ldap.id to mark as enumerating.</param>
        public void StartSync(string table, long ldapId)
        {
            // The table name and id are placed straight into the statement text, so table must be
            // a plain table name such as "ldap"; the id is a long and formats as digits.
            var sql = $"UPDATE {table} SET enumerating=1 WHERE id={ldapId}";
            using (var cmd = new SqlCommand(sql, Connection, Transaction))
            {
                ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Clears the enumerating flag and the progress display, stores the error text and code,
        /// and stamps last_enumerated with the server's UTC time. That timestamp is what
        /// GetLdapsToSync compares against to decide when the next sync is due.
        /// </summary>
        public void EndSync(string table, long ldapId, string error, int ldapErrorCode = 0)
        {
            var sql = $@"
                UPDATE {table}
                SET
                    error_msg = @error_msg
                    , enumerating = 0
                    , ldap_error_code = {ldapErrorCode}
                    , last_enumerated = SYSUTCDATETIME()
                    , show_progress = 0
                WHERE id={ldapId}";
            // Truncates the message to at most 256 characters. error must not be null, or
            // reading its Length throws.
            error = error.Substring(0, Math.Min(error.Length, 256));
            using (var cmd = new SqlCommand(sql, Connection, Transaction))
            {
                // No size is given, so SqlClient takes the size from the value; the truncation
                // above already caps it at 256 characters, so a 300-character message is stored as
                // its first 256.
                var errorParam = new SqlParameter("@error_msg", SqlDbType.NVarChar) { Value = error };
                cmd.Parameters.Add(errorParam);
                ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// The insert runs only when the 'domain_sync_failure' alert type exists and is enabled;
        /// the check happens on the server in the same batch, so nothing is written otherwise.
        /// </summary>
        public void RecordLdapEmailAlert(long ldapId, string error, int ldapErrorCode)
        {
            var sql = @"
                IF EXISTS(SELECT * FROM dbo.email_alert_types WHERE type = 'domain_sync_failure' AND enabled = 1)
                BEGIN
                    INSERT INTO dbo.ldap_sync_error_alert(ldap_id, error_msg, error_code)
                    VALUES (@ldap_id, @error_msg, @error_code);
                END";
            error = error.Substring(0, Math.Min(error.Length, 256));
            // The command is created without text; the parameters are added and the text set
            // before Prepare, which needs every variable-length parameter to carry an explicit
            // non-zero size, hence 256 on the message.
            using (var cmd = new SqlCommand(null, Connection, Transaction))
            {
                var ldapIdParam = new SqlParameter("@ldap_id", SqlDbType.Int) { Value = ldapId };
                var errorParam = new SqlParameter("@error_msg", SqlDbType.NVarChar, 256) { Value = error };
                var errorCodeParam = new SqlParameter("@error_code", SqlDbType.Int) { Value = ldapErrorCode };

                cmd.Parameters.Add(ldapIdParam);
                cmd.Parameters.Add(errorParam);
                cmd.Parameters.Add(errorCodeParam);
                cmd.CommandText = sql;
                cmd.Prepare();

                ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// ldapId arrives as a string and is converted to a long before the command is built: a
        /// non-numeric value throws FormatException, and a null string converts to 0. A null baseDN
        /// is stored as an empty string.
        /// </summary>
        public void UpdateBaseDn(string table, string ldapId, string baseDN)
        {
            var sql = $"UPDATE {table} SET basedn=@basedn WHERE id={Convert.ToInt64(ldapId)}";
            using (var cmd = new SqlCommand(sql, Connection, Transaction))
            {
                cmd.Parameters.Add(new SqlParameter("@basedn", SqlDbType.NVarChar) { Value = baseDN ?? string.Empty });
                ExecuteNonQuery(cmd);
            }
        }

        public void UpdateLdapSyncProgress(long ldapId, long progress)
        {
            // Always targets the ldap table, unlike StartSync and EndSync which take the table
            // name.
            var sql = $"UPDATE ldap SET sync_progress={progress} WHERE id={ldapId}";
            using (var cmd = new SqlCommand(sql, Connection, Transaction))
            {
                ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Materialises every row of the result set into a dictionary of column name to text before
        /// the reader is closed. DBNull values become empty strings through ToString, and when two
        /// columns share a name, indexing by name reads the first of them.
        /// </summary>
        private List<Dictionary<string, string>> ReadRecords(string sql)
        {
            var results = new List<Dictionary<string, string>>();
            using (var cmd = new SqlCommand(sql, Connection, Transaction))
            using (var records = ExecuteReader(cmd))
            {
                while (records.Read())
                {
                    var fields = new Dictionary<string, string>();
                    for (int i = 0; i < records.FieldCount; i++)
                    {
                        var colName = records.GetName(i);
                        // The indexer takes the column name rather than i, so a repeated name maps
                        // to its first column's value.
                        fields[colName] = records[colName].ToString();
                    }
                    results.Add(fields);
                }
            }
            return results;
        }

        /// <summary>
        /// Reads database records.
        /// </summary>
        /// <param name="tableExpression">Table expression, whatever you would put after a `FROM` statement.</param>
        /// <param name="condition">Where condition including its own `WHERE` keyword, or empty.</param>
        /// <param name="columns">Columns to return, rest after a `SELECT` statement: `Column1, Column2 AS newName`</param>
        /// <returns>List containing dictionaries with keys matching the columns</returns>
        public List<Dictionary<string, string>> ReadRecords(string tableExpression, string condition, params string[] columns)
        {
            // An empty columns array selects "*". For example ("ldap", "WHERE id=1", "id", "host")
            // builds "SELECT id,host FROM ldap WHERE id=1"; condition is appended as given, so an
            // empty string leaves no WHERE.
            var selectColumns = columns.Length == 0 ? "*" : string.Join(",", columns);
            var sql = $"SELECT {selectColumns} FROM {tableExpression} {condition}";
            return ReadRecords(sql);
        }

        /// <summary>
        /// Returns the list of all non-user groups in the database for the selected domain.
        /// </summary>
        /// <param name="domainId">domain_id to fetch all related data for.</param>
        /// <returns>List containing groups, which are dictionaries with keys matching the database columns.</returns>
        public List<Dictionary<string, string>> ReadGroupRecords(long domainId)
        {
            // Filters on the integer value of ContainerType.Group, formatted into the SQL text by
            // the cast.
            string sql =
                $@"SELECT
                                group_container.dn,
                                group_container.guid,
                                group_container.name
                            FROM dbo.group_container
                            WHERE
                                group_container.domain_id = {domainId} AND
                                group_container.type = {(int) ContainerType.Group};";
            return ReadRecords(sql);
        }


        /// <summary>
        /// Returns the records for:  all non-user groups, the LDAP object they are SUBORDINATE of,
        /// and the LDAP object they are CONTAINED by.
        /// </summary>
        /// <param name="domainId">domain_id to fetch all related data for.</param>
        /// <returns></returns>
        public List<Dictionary<string, string>> ReadGroupParentRecords(long domainId)
        {
            // Both joins are inner joins, so a group with no row in group_container_parents does
            // not appear, and a group with several parents appears once per parent.
            string sql =
                $@"SELECT
                                child.guid  AS child_guid,
                                child.dn    AS child_dn,
                                parent.guid AS parent_guid,
                                parent.type AS parent_type
                            FROM dbo.group_container_parents
                            JOIN dbo.group_container child ON child.id = group_container_parents.group_container_id
                            JOIN dbo.group_container parent ON parent.id = group_container_parents.parent_id
                            WHERE
                                child.domain_id = {domainId} AND
                                child.type = {(int)ContainerType.Group};";
            return ReadRecords(sql);
        }

        /// <summary>
        /// Returns the list of all container types in the database for the selected domain.
        /// </summary>
        /// <param name="domainId">domain_id to fetch all related data for.</param>
        /// <returns>List containing containers, which are dictionaries with keys matching the database columns.</returns>
        public List<Dictionary<string, string>> ReadContainerRecords(long domainId)
        {
            // The left joins keep containers that have no parent; their parent_guid comes back as
            // an empty string after ReadRecords converts DBNull. A container with several parents
            // yields one row per parent, and Custom and Group containers are excluded.
            string sql = 
                $@"SELECT
                                group_container.*,
                                parents.guid AS parent_guid
                            FROM group_container
                            LEFT JOIN group_container_parents ON group_container_parents.group_container_id = group_container.id
                            LEFT JOIN group_container parents ON parents.id = group_container_parents.parent_id
                            WHERE
                                group_container.domain_id={domainId} AND
                                group_container.type <> {(int)ContainerType.Custom} AND
                                group_container.type <> {(int)ContainerType.Group}";
            return ReadRecords(sql);
        }

        public List<Dictionary<string, string>> ReadComputerRecords(long domainId)
        {
            LdapHelpers.AssertThreadLdapExists();
            // Host is cut to 15 characters, so "WORKSTATION-ACCOUNTING-01" reads back as
            // "WORKSTATION-ACC". parent_guid prefers the container named by orig_container_id and
            // falls back to the current container when that is NULL. NOLOCK lets the read see
            // uncommitted rows, and devices without a guid are skipped.
            var sql = $@"SELECT
                                Devices.guid,
                                LEFT(Devices.host, 15) AS host,
                                Devices.country,
                                Devices.city,
                                Devices.office,
                                Devices.owner,
                                Devices.samaccountname,
                                Devices.dnshostname,
                                Devices.dn,
                                Devices.os_version,
                                Devices.os_servicepack,
                                Devices.ip_addr,
                                Devices.ipv6_addr,
                                ISNULL(orig_container.guid, group_container.guid) AS parent_guid
                            FROM Devices WITH (NOLOCK)
                            INNER JOIN dbo.group_container ON group_container.id = Devices.group_container_id
                            LEFT JOIN dbo.group_container orig_container ON orig_container.id = Devices.orig_container_id
                            WHERE Devices.domain_id={domainId} AND Devices.guid IS NOT NULL";
            return ReadRecords(sql);
        }
        /// <summary>
        /// Filters by ldap_id, not domain_id, and keeps only users whose parent container type is
        /// one of the three listed values. The inner joins drop users with no parent row, and a
        /// user with several matching parents appears once per parent.
        /// </summary>
        public List<Dictionary<string, string>> ReadUserRecords(long ldapId)
        {
            var sql = $@"SELECT
                                Users.dn,
                                Users.guid,
                                parent_ou.[guid] AS parent_guid,
                                Users.sid        AS sid,
                                Users.name       AS username,
                                Users.ext_name   AS display_name,
                                Users.email,
                                Users.phone      AS phone_number,
                                Users.office,
                                Users.country,
                                Users.city,
                                Users.title,
                                Users.department,
                                Users.company,
                                Users.manager,
                                Users.employee_id
                            FROM Users
                            JOIN group_container_users_parents ON group_container_users_parents.user_id = Users.id
                            JOIN group_container parent_ou ON parent_ou.id = group_container_users_parents.group_container_id
                            WHERE Users.ldap_id={ldapId} AND parent_ou.type IN (0, 2, 3) AND Users.guid IS NOT NULL";
            return ReadRecords(sql);
        }


        /// <summary>
        /// Returns a list of all LDAPs whose record shows that their last sync time was at least sync_mins ago.
        /// </summary>
        /// <returns>List of LdapSynchronisationSettings to sync.</returns>
        public List<LdapSynchronisationSettings> GetLdapsToSync()
        {
            // We need to decrypt these values, they come in as VARBINARY so need to be cast to varchars
            var sql = @"OPEN SYMMETRIC KEY fcems_key DECRYPTION BY CERTIFICATE fcems_cert;
                                SELECT * FROM
                                (
                                    SELECT
                                        id,
                                        host,
                                        port,
                                        basedn,
                                        CONVERT(nvarchar(256), DecryptByKey([user])) AS 'user',
                                        CONVERT(nvarchar(256), DecryptByKey([pass])) AS 'pass',
                                        protocol,
                                        last_enumerated,
                                        cert_file,
                                        DATEADD(minute, sync_mins, last_enumerated) as 'next_run_time'
                                    FROM dbo.ldap
                                ) a
                                WHERE (a.last_enumerated IS NULL OR a.next_run_time < getutcdate())
                                CLOSE SYMMETRIC KEY fcems_key;";
            var ldaps = new List<LdapSynchronisationSettings>();
            using (var cmd = new SqlCommand(sql, Connection, Transaction))
            using (var records = ExecuteReader(cmd))
            {
                while (records.Read())
                {
                    // id and port go through Convert, so a NULL in either throws; port must also
                    // fit 0 to 65535 or ToUInt16 throws OverflowException.
                    int id = Convert.ToInt32(records["id"]);
                    // The "as string" casts turn DBNull into null rather than throwing, so host,
                    // basedn, user, pass and protocol may all be null in the settings.
                    var host = records["host"] as string;
                    var port = Convert.ToUInt16(records["port"]);
                    var baseDn = records["basedn"] as string;
                    var credentials = new NetworkCredential(records["user"] as string, records["pass"] as string);
                    var protocol = records["protocol"] as string;
                    var certFileBytes = records["cert_file"] as byte[];
                    ICollection<X509Certificate2> certs = null;
                    // A NULL cert_file leaves certs as null rather than an empty collection.
                    if (certFileBytes != null)
                    {
                        certs = CertificateHelpers.ParseCertificates(certFileBytes);
                    }
                    ldaps.Add(new LdapSynchronisationSettings(id, host, port, baseDn, credentials, protocol, certs));
                }
            }
            return ldaps;
        }


        /// <summary>
        /// Tries to get a domain id given the ldap id and the name we're looking for
        /// </summary>
        /// <param name="ldapId">The id of the relevant ldap</param>
        /// <param name="name">The domain name</param>
        /// <returns></returns>
        public long GetDomainId(string ldapId, string name)
        {
            LdapHelpers.AssertThreadLdapExists();
            long id = InvalidRecordId;
            var selectIdSql = "select id from domain where ldap_id=@ldap_id and displayname=@displayname";
            using (var cmd = new SqlCommand(selectIdSql, Connection, Transaction))
            {
                cmd.Parameters.Add(new SqlParameter("@ldap_id", SqlDbType.NVarChar) { Value = (object)ldapId ?? DBNull.Value });
                cmd.Parameters.Add(new SqlParameter("@displayname", SqlDbType.NVarChar) { Value = name ?? string.Empty });
                using (var records = ExecuteReader(cmd))
                {
                    if (records.Read())
                    {
                        id = Convert.ToInt64(records["id"].ToString());
                    }
                }
            }
            return id;
        }

        /// <summary>
        /// Counts domain rows for the ldap id and reports whether there is at least one.
        /// </summary>
        public bool DoesDomainIdExist(long ldapId)
        {
            var doesDomainIdExist = false;
            var sql = $"select count(*) from domain where ldap_id={ldapId}";
            using (var cmd = new SqlCommand(sql, Connection) { Transaction = Transaction })
            {
                var value = ExecuteScalar(cmd).ToString();
                doesDomainIdExist = Convert.ToInt64(value) > 0;
            }
            return doesDomainIdExist;
        }

        /// <summary>
        /// Chooses UPDATE or INSERT from a separate existence check made first, so it takes two
        /// round trips. The UPDATE touches every domain row with that ldap_id.
        /// </summary>
        public void UpdateDomainRecord(long ldapId, string domainName, string displayName, string rootName, string netBiosName, string guid)
        {
            LdapHelpers.AssertThreadLdapExists();

            string sql = string.Empty;
            bool domainExists = DoesDomainIdExist(ldapId);

            using (var cmd = new SqlCommand(null, Connection, Transaction))
            {
                if (domainExists)
                {
                    sql = @"UPDATE
                                domain
                            SET
                                displayname=@displayname,
                                domain_name=@domain_name,
                                rootName=@rootName,
                                netbiosname=@NetBiosName,
                                GUID=@GUID
                            WHERE
                                ldap_id=@ldapId";
                }
                else
                {
                    sql = @"INSERT INTO
                                domain (ldap_id, displayname, domain_name, rootName, netbiosname, GUID)
                            VALUES
                                (@ldapId, @displayname, @domain_name, @rootName, @NetBiosName, @GUID)";
                }
                // Explicit sizes are set on the variable-length parameters because Prepare below
                // rejects variable-length parameters whose size is unset.
                var ldapIdParam = new SqlParameter("@ldapId", SqlDbType.BigInt);
                var displayNameParam = new SqlParameter("@displayname", SqlDbType.NVarChar, 128);
                var domainNameParam = new SqlParameter("@domain_name", SqlDbType.NVarChar, 128);
                var rootNameParam = new SqlParameter("@rootName", SqlDbType.NVarChar, 128);
                var netBiosNameParam = new SqlParameter("@NetBiosName", SqlDbType.NVarChar, 128);
                var guidParam = new SqlParameter("@GUID", SqlDbType.NVarChar, 68);

                cmd.CommandText = sql;
                ldapIdParam.Value = ldapId;
                displayNameParam.Value = displayName;
                domainNameParam.Value = domainName;
                rootNameParam.Value = rootName;
                netBiosNameParam.Value = netBiosName;
                guidParam.Value = guid;

                cmd.Parameters.Add(ldapIdParam);
                cmd.Parameters.Add(displayNameParam);
                cmd.Parameters.Add(domainNameParam);
                cmd.Parameters.Add(rootNameParam);
                cmd.Parameters.Add(netBiosNameParam);
                cmd.Parameters.Add(guidParam);
                cmd.Transaction = Transaction;
                cmd.Prepare();
                ExecuteNonQuery(cmd);
            }
        }

        /// <summary>
        /// Records that this domain was synchronised.
        /// </summary>
        /// <param name="domainId"></param>
        /// <param name="addedAdItems"></param>
        /// <param name="updatedAdItems"></param>
        /// <param name="deletedAdItems"></param>
        /// <param name="addedGroups"></param>
        /// <param name="updatedGroups"></param>
        /// <param name="deletedGroups"></param>
        /// <param name="containerRelationships">guid of an LDAP object to the list of objects it is CONTAINED by</param>
        /// <param name="addedComputers"></param>
        /// <param name="updatedComputers"></param>
        /// <param name="deletedComputers"></param>
        /// <param name="computerRelationships">guid of a computer to the list of objects it is CONTAINED by</param>
        /// <param name="addedUsers"></param>
        /// <param name="updatedUsers"></param>
        /// <param name="deletedUsers"></param>
        /// <param name="userParents">guid of an object to the list of parent guid</param>
        /// <param name="logger">Used to record any errors from stored procs.</param>
        public void UpdateDomain(
            long domainId,
            IEnumerable<AdItem> addedAdItems,
            IEnumerable<AdItem> updatedAdItems,
            IEnumerable<AdItem> deletedAdItems,
            IEnumerable<Group> addedGroups,
            IEnumerable<Group> updatedGroups,
            IEnumerable<Group> deletedGroups,
            Dictionary<string, HashSet<string>> containerRelationships,
            IEnumerable<Computer> addedComputers,
            IEnumerable<Computer> updatedComputers,
            IEnumerable<Computer> deletedComputers,
            Dictionary<string, HashSet<string>> computerRelationships,
            IEnumerable<User> addedUsers,
            IEnumerable<User> updatedUsers,
            IEnumerable<User> deletedUsers,
            Dictionary<string, HashSet<string>> userParents,
            ILogger logger)
        {
            // All DAS messages in this method go through this one connection object, built for the
            // loopback address.
            DASConnection conn = new DASConnection(logger, "127.0.0.1");

            //DataTables for table containers
            DataTable addedContainer = GenerateGroupDataTable(addedAdItems, null);
            // Groups are appended to the table already holding the AD items, so one added table
            // and one updated table carry both kinds to the stored procedure.
            addedContainer = GenerateGroupDataTable(addedGroups, addedContainer);
            DataTable updatedContainer = GenerateGroupDataTable(updatedAdItems, null);
            updatedContainer = GenerateGroupDataTable(updatedGroups, updatedContainer);
            // Deleted objects only need their guid, so they use the single-column guid table type,
            // again merged across AD items and groups.
            DataTable deletedContainer = GenerateObjectDataTable(deletedAdItems, null);
            deletedContainer = GenerateObjectDataTable(deletedGroups, deletedContainer);
            DataTable containerRelatives = GenerateContainerRelationshipTable(containerRelationships);

            //DataTables for table devices
            DataTable addedComputersTable = GenerateComputerTable(addedComputers);
            // Added and updated computers get full device rows; deleted computers only their
            // guids.
            DataTable updatedComputersTable = GenerateComputerTable(updatedComputers);
            DataTable deletedComputersTable = GenerateObjectDataTable(deletedComputers, null);
            DataTable computerParents = GenerateContainerRelationshipTable(computerRelationships);

            //DataTables for table users
            DataTable addedUsersTable = GenerateUserTable(addedUsers);
            DataTable updatedUsersTable = GenerateUserTable(updatedUsers);
            DataTable deletedUsersTable = GenerateObjectDataTable(deletedUsers, null);
            DataTable userParentsTable = GenerateContainerRelationshipTable(userParents);

            // corresponding command for the containers for updateDomain
            using (var updateDomainContainersCmd = new SqlCommand(null, Connection, Transaction))
            {
                // Passes the added, updated and deleted containers plus the flattened containment
                // pairs in one call; logger is passed so failed attempts are logged before a
                // retry.
                updateDomainContainersCmd.CommandType = CommandType.StoredProcedure;
                updateDomainContainersCmd.CommandText = "spUpdateDomainContainers";
                updateDomainContainersCmd.CommandTimeout = BulkInsertQueryTimeoutSecs;

                updateDomainContainersCmd.Parameters.Add(new SqlParameter("@domain_id", SqlDbType.BigInt) { Value = domainId});
                updateDomainContainersCmd.Parameters.Add(new SqlParameter("@added", SqlDbType.Structured) { Value = addedContainer });
                updateDomainContainersCmd.Parameters.Add(new SqlParameter("@updated", SqlDbType.Structured) { Value = updatedContainer });
                updateDomainContainersCmd.Parameters.Add(new SqlParameter("@deleted", SqlDbType.Structured) { Value = deletedContainer });
                updateDomainContainersCmd.Parameters.Add(new SqlParameter("@children", SqlDbType.Structured) { Value = containerRelatives });
                updateDomainContainersCmd.Prepare();
                ExecuteNonQuery(updateDomainContainersCmd, logger);
            }
            
            // corresponding command for computer updates
            DataTable insertedDevicesTable = new DataTable();
            using (var insertDomainComputersCmd = new SqlCommand(null, Connection, Transaction))
            {
                insertDomainComputersCmd.CommandType = CommandType.StoredProcedure;
                insertDomainComputersCmd.CommandText = "spInsertDomainDevices";
                insertDomainComputersCmd.CommandTimeout = BulkInsertQueryTimeoutSecs;
                insertDomainComputersCmd.Parameters.Add(new SqlParameter("@domain_id", SqlDbType.BigInt) { Value = domainId });
                insertDomainComputersCmd.Parameters.Add(new SqlParameter("@computers", SqlDbType.Structured) { Value = addedComputersTable });
                // The same computerParents table is also sent to the update procedure later, so it
                // covers both added and updated computers.
                insertDomainComputersCmd.Parameters.Add(new SqlParameter("@computer_parents", SqlDbType.Structured) { Value = computerParents });
                insertDomainComputersCmd.Prepare();

                // The adapter runs the command itself, so this call is not wrapped in the retry
                // logic used for ExecuteNonQuery.
                using (var adapter = new SqlDataAdapter(insertDomainComputersCmd))
                {
                    adapter.Fill(insertedDevicesTable);
                }
            }

            // commandDictionary is passed by ref to executeCmd, which may fill or replace it; a
            // new one is created before each later group of messages.
            var commandDictionary = new Dictionary<string, object>();
            var msg = new DASMessage()
            {
                model = "DEVICES",
                vdom = Vdom,
                operation = "UPDATE"
            };

            // Each returned row becomes one UPDATE message: the "id" column is written into msg.id
            // and every other column becomes an argument. A row {id=42, host="PC1"} gives msg.id
            // "42" and arguments {host: "PC1"}. The same msg object is reused, only its id
            // changing.
            foreach (DataRow row in insertedDevicesTable.Rows)
            {
                var rowArguments = new Dictionary<string, object>();

                foreach (DataColumn column in insertedDevicesTable.Columns)
                {
                    var columnName = column.ColumnName;

                    if (columnName == "id") msg.id = row[columnName].ToString();
                    else rowArguments[columnName] = row[columnName];
                }
                conn.executeCmd(msg, rowArguments, ref commandDictionary);
            }

            DataTable updatedDevicesTable = new DataTable();
            // Uses the same pattern as the insert: the procedure receives the updated computers
            // and returns the device rows to forward, each sent as a DEVICES UPDATE message.
            using (var deviceUpdateCmd = new SqlCommand(null, Connection, Transaction))
            {
                deviceUpdateCmd.CommandType = CommandType.StoredProcedure;
                deviceUpdateCmd.CommandText = "spSelectDomainDevicesToUpdate";
                deviceUpdateCmd.CommandTimeout = BulkInsertQueryTimeoutSecs;
                deviceUpdateCmd.Parameters.Add(new SqlParameter("@domain_id", SqlDbType.BigInt) { Value = domainId });
                deviceUpdateCmd.Parameters.Add(new SqlParameter("@computers", SqlDbType.Structured) { Value = updatedComputersTable });
                deviceUpdateCmd.Parameters.Add(new SqlParameter("@computer_parents", SqlDbType.Structured) { Value = computerParents });
                deviceUpdateCmd.Prepare();
                using (var adapter = new SqlDataAdapter(deviceUpdateCmd))
                {
                    adapter.Fill(updatedDevicesTable);
                }
            }

            commandDictionary = new Dictionary<string, object>();
            msg = new DASMessage()
            {
                model = "DEVICES",
                vdom = Vdom,
                operation = "UPDATE"
            };

            foreach (DataRow row in updatedDevicesTable.Rows)
            {
                var rowArguments = new Dictionary<string, object>();

                foreach (DataColumn column in updatedDevicesTable.Columns)
                {
                    var columnName = column.ColumnName;

                    if (columnName == "id") msg.id = row[columnName].ToString();
                    else rowArguments[columnName] = row[columnName];
                }
                conn.executeCmd(msg, rowArguments, ref commandDictionary);
            }

            DataTable deletedDevicesTable = new DataTable();
            // Returns the ids of devices matching the deleted computer guids; those ids are sent
            // below as bulk delete messages.
            using (var deviceDeletedCmd = new SqlCommand(null, Connection, Transaction))
            {
                deviceDeletedCmd.CommandType = CommandType.StoredProcedure;
                deviceDeletedCmd.CommandText = "spSelectDomainDevicesToDelete";
                deviceDeletedCmd.CommandTimeout = BulkInsertQueryTimeoutSecs;
                deviceDeletedCmd.Parameters.Add(new SqlParameter("@domain_id", SqlDbType.BigInt) { Value = domainId });
                deviceDeletedCmd.Parameters.Add(new SqlParameter("@deleted_computers", SqlDbType.Structured) { Value = deletedComputersTable });
                deviceDeletedCmd.Prepare();
                using (var adapter = new SqlDataAdapter(deviceDeletedCmd))
                {
                    adapter.Fill(deletedDevicesTable);
                }
            }

            commandDictionary = new Dictionary<string, object>();
            msg = new DASMessage()
            {
                model = "DOMAIN_DEVICES",
                vdom = Vdom,
                operation = "DELETE_MULTIPLE_BY_INT_ID"
            };

            // The HashSet drops duplicate ids, and createMultipleMessageInBatches groups them into
            // batch strings; each batch string becomes msg.id for one message with empty
            // arguments. When the procedure returns no rows, no message is sent.
            var deleteDeviceIdList = new HashSet<string>();
            var deleteDeviceArgument = new Dictionary<string, object>();
            foreach (DataRow row in deletedDevicesTable.Rows)
            {
                deleteDeviceIdList.Add(row["id"].ToString());
            }
            if (deleteDeviceIdList.Any())
            {
                var batchedIdList = conn.createMultipleMessageInBatches(deleteDeviceIdList);
                foreach (string batchedId in batchedIdList)
                {
                    msg.id = batchedId;
                    conn.executeCmd(msg, deleteDeviceArgument, ref commandDictionary);
                }                
                deleteDeviceIdList.Clear();
            }

            DataTable deletedFcUsersTable = new DataTable();
            // Given the deleted users, the procedure returns client rows with at least "uid" and
            // "online" columns, which drive the two deregister updates below.
            using (var galdaviaClientDeletedCmd = new SqlCommand(null, Connection, Transaction))
            {
                galdaviaClientDeletedCmd.CommandType = CommandType.StoredProcedure;
                galdaviaClientDeletedCmd.CommandText = "spSelectDomainFctToDeregister";
                galdaviaClientDeletedCmd.CommandTimeout = BulkInsertQueryTimeoutSecs;
                galdaviaClientDeletedCmd.Parameters.Add(new SqlParameter("@domain_id", SqlDbType.BigInt) { Value = domainId });
                galdaviaClientDeletedCmd.Parameters.Add(new SqlParameter("@deleted_users", SqlDbType.Structured) { Value = deletedUsersTable });
                galdaviaClientDeletedCmd.Prepare();
                using (var adapter = new SqlDataAdapter(galdaviaClientDeletedCmd))
                {
                    adapter.Fill(deletedFcUsersTable);
                }
            }

            // update fct devices and tell daemon
            commandDictionary = new Dictionary<string, object>();

            // Sent only for clients that were online, on top of the deregister values below.
            var deregisterOnlineUpdateValue = new Dictionary<string, object>()
            {
                ["deregister"] = 1,
                ["online"] = 0,
                ["tags_result"] = ""
            };

            var deregisterCommandDictionary = new Dictionary<string, object>();

            // Sent for every returned client, online or not.
            var deregisterValue = new Dictionary<string, object>()
            {
                ["dhcp_onnet"] = 0,
                ["quarantined"] = 0,
                ["registered"] = 0
            };

            msg = new DASMessage()
            {
                model = "GALDAVIA_CLIENT",
                vdom = Vdom,
                operation = "UPDATE_MULTIPLE_BY_STR_ID"
            };

            var deregisterOnlinefctIdList = new HashSet<string>();
            var deregisterfctIdList = new HashSet<string>();
            bool isOnline;
            // Boolean.Parse needs the text "True" or "False", which a bit column gives through
            // ToString; an empty or numeric text throws FormatException. Online uids go into both
            // sets: with client A online and B offline, the first set is {A} and the second {A,
            // B}.
            foreach (DataRow row in deletedFcUsersTable.Rows)
            {
                isOnline = Boolean.Parse(row["online"].ToString());
                if (isOnline) { deregisterOnlinefctIdList.Add(row["uid"].ToString()); };
                deregisterfctIdList.Add(row["uid"].ToString());
            }
            if (deregisterOnlinefctIdList.Any())
            {
                var batchedIdList = conn.createMultipleMessageInBatches(deregisterOnlinefctIdList);
                foreach (string batchedId in batchedIdList)
                {
                    msg.id = batchedId;
                    // The online group uses commandDictionary, while the general group at the next
                    // step uses its own deregisterCommandDictionary; both reuse the same msg with
                    // its id replaced per batch.
                    conn.executeCmd(msg, deregisterOnlineUpdateValue, ref commandDictionary);
                }
                deregisterOnlinefctIdList.Clear();
            }
            if (deregisterfctIdList.Any())
            { 
                var batchedIdList = conn.createMultipleMessageInBatches(deregisterfctIdList);
                foreach (string batchedId in batchedIdList)
                {
                    msg.id = batchedId;
                    conn.executeCmd(msg, deregisterValue, ref deregisterCommandDictionary);
                }
                deregisterfctIdList.Clear();
            }

            DataTable deletedMultiUsersTable = new DataTable();
            // Returns the "user_id" values linked to the deleted users; they are sent below as one
            // bulk delete per batch.
            using (var galdaviaClientUserDeletedCmd = new SqlCommand(null, Connection, Transaction))
            {
                galdaviaClientUserDeletedCmd.CommandType = CommandType.StoredProcedure;
                galdaviaClientUserDeletedCmd.CommandText = "spSelectDomainFctUsersToDelete";
                galdaviaClientUserDeletedCmd.CommandTimeout = BulkInsertQueryTimeoutSecs;
                galdaviaClientUserDeletedCmd.Parameters.Add(new SqlParameter("@domain_id", SqlDbType.BigInt) { Value = domainId });
                galdaviaClientUserDeletedCmd.Parameters.Add(new SqlParameter("@deleted_users", SqlDbType.Structured) { Value = deletedUsersTable });
                galdaviaClientUserDeletedCmd.Prepare();
                using (var adapter = new SqlDataAdapter(galdaviaClientUserDeletedCmd))
                {
                    adapter.Fill(deletedMultiUsersTable);
                }
            }

            commandDictionary = new Dictionary<string, object>();
            msg = new DASMessage()
            {
                model = "FCT_USERS",
                vdom = Vdom,
                operation = "DELETE_MULTIPLE_BY_INT_ID",
                flag = 1
            };

            // Same batching as the device deletes: ids are de-duplicated, grouped into batch
            // strings, and nothing is sent when the set is empty.
            var deleteUserIdList = new HashSet<string>();
            var deleteUserArgument = new Dictionary<string, object>();
            foreach (DataRow row in deletedMultiUsersTable.Rows)
            {
                deleteUserIdList.Add(row["user_id"].ToString());
            }
            if (deleteUserIdList.Any())
            {
                var batchedIdList = conn.createMultipleMessageInBatches(deleteUserIdList);
                foreach (string batchedId in batchedIdList)
                {
                    msg.id = batchedId;
                    conn.executeCmd(msg, deleteUserArgument, ref commandDictionary);
                }
                deleteUserIdList.Clear();
            }

            // update users
            var duplicateUserIds = new List<int>();
            DataTable fctUidUpdatedTable = new DataTable();
            // corresponding command for user updates
            using (var updateUsersCmd = new SqlCommand(null, Connection, Transaction))
            {
                updateUsersCmd.CommandType = CommandType.StoredProcedure;
                updateUsersCmd.CommandText = "spUpdateDomainUsers";
                updateUsersCmd.CommandTimeout = BulkInsertQueryTimeoutSecs;
                updateUsersCmd.Parameters.Add(new SqlParameter("@domain_id", SqlDbType.BigInt) { Value = domainId });
                updateUsersCmd.Parameters.Add(new SqlParameter("@added", SqlDbType.Structured) { Value = addedUsersTable });
                updateUsersCmd.Parameters.Add(new SqlParameter("@updated", SqlDbType.Structured) { Value = updatedUsersTable });
                updateUsersCmd.Parameters.Add(new SqlParameter("@deleted", SqlDbType.Structured) { Value = deletedUsersTable });
                updateUsersCmd.Parameters.Add(new SqlParameter("@user_parents", SqlDbType.Structured) { Value = userParentsTable });
                updateUsersCmd.Prepare();
                // The reader is opened directly on the command rather than through ExecuteReader,
                // so a failure here is not retried. The procedure must return two result sets:
                // first a single int column of duplicate user ids, then rows with uid, old_user_id
                // and new_user_id.
                using var records = updateUsersCmd.ExecuteReader();

                while (records.Read())
                {
                    // GetInt32 needs the first column to be a non-null int.
                    duplicateUserIds.Add(records.GetInt32(0));
                }
                // Moves to the second result set; Load then reads it into fctUidUpdatedTable.
                records.NextResult();
                fctUidUpdatedTable.Load(records);
                records.Close();
            }

            var userCommandDictionary = new Dictionary<string, object>();
            var userMessage = new DASMessage()
            {
                model = "FCT_USERS",
                vdom = Vdom,
                operation = "UPDATE"
            };
            string fctUid;
            int oldUserId;
            int newUserId;
            // Each row sends two FCT_USERS updates re-pointing both user columns from the old id
            // to the new one. With uid "ABC", old 7 and new 12, the first message has id
            // "ABC::0::7" with machine_user_id 12, and the second has id "ABC::7::0" with
            // auth_user_id 12. The argument dictionary is reused, so the machine key is removed
            // before the second send.
            foreach (DataRow row in fctUidUpdatedTable.Rows)
            {
                var rowArguments = new Dictionary<string, object>();
                fctUid = row["uid"].ToString();
                oldUserId = Convert.ToInt32(row["old_user_id"]);
                newUserId = Convert.ToInt32(row["new_user_id"]);
                int authUserId, machineUserId;
                machineUserId = oldUserId;
                authUserId = 0;
                userMessage.id = string.Format("{0}::{1}::{2}", fctUid, authUserId, machineUserId);
                rowArguments["machine_user_id"] = newUserId;
                conn.executeCmd(userMessage, rowArguments, ref userCommandDictionary);
                authUserId = oldUserId;
                machineUserId = 0;
                userMessage.id = string.Format("{0}::{1}::{2}", fctUid, authUserId, machineUserId);
                rowArguments.Remove("machine_user_id");
                rowArguments["auth_user_id"] = newUserId;
                conn.executeCmd(userMessage, rowArguments, ref userCommandDictionary);
            }

            // spDeleteDuplicateDomainUsers
            using (var deleteUsersCmd = new SqlCommand(null, Connection, Transaction))
            {
                // Builds an id table from the duplicates; the procedure is still called when the
                // list is empty, with an empty table.
                DataTable dbTableTypeIntArray = GetDataTableForTableType("dbo.generic_id_type");
                foreach (int duplicateValue in duplicateUserIds)
                {
                    DataRow row = dbTableTypeIntArray.NewRow();
                    row["id"] = duplicateValue;
                    dbTableTypeIntArray.Rows.Add(row);
                }
                deleteUsersCmd.CommandType = CommandType.StoredProcedure;
                deleteUsersCmd.CommandText = "spDeleteDuplicateDomainUsers";
                deleteUsersCmd.CommandTimeout = BulkInsertQueryTimeoutSecs;
                deleteUsersCmd.Parameters.Add(new SqlParameter("@duplicated", SqlDbType.Structured) { Value = dbTableTypeIntArray });
                deleteUsersCmd.Prepare();
                ExecuteNonQuery(deleteUsersCmd, logger);
            }

            // spDeleteDomainContainers
            using (var deleteDomainContainersCmd = new SqlCommand(null, Connection, Transaction))
            {
                deleteDomainContainersCmd.CommandType = CommandType.StoredProcedure;
                deleteDomainContainersCmd.CommandText = "spDeleteDomainContainers";
                deleteDomainContainersCmd.CommandTimeout = BulkInsertQueryTimeoutSecs;
                deleteDomainContainersCmd.Parameters.Add(new SqlParameter("@domain_id", SqlDbType.BigInt) { Value = domainId });
                deleteDomainContainersCmd.Parameters.Add(new SqlParameter("@deleted", SqlDbType.Structured) { Value = deletedContainer });
                deleteDomainContainersCmd.Prepare();
                ExecuteNonQuery(deleteDomainContainersCmd, logger);
            }
        }

        /// <summary>
        /// Runs one procedure for the domain with the configured bulk timeout; logger receives
        /// warnings for failed attempts.
        /// </summary>
        public void RegenerateDomainComputed(long domainId, ILogger logger)
        {
            using (var regenerateDetailedDevicesCmd = new SqlCommand(null, Connection, Transaction))
            {
                regenerateDetailedDevicesCmd.CommandType = CommandType.StoredProcedure;
                regenerateDetailedDevicesCmd.CommandText = "spRegenerateDomainComputed";
                regenerateDetailedDevicesCmd.Transaction = Transaction;
                regenerateDetailedDevicesCmd.CommandTimeout = BulkInsertQueryTimeoutSecs;
                regenerateDetailedDevicesCmd.Parameters.Add(new SqlParameter("@domain_id", SqlDbType.BigInt) { Value = domainId });
                regenerateDetailedDevicesCmd.Prepare();
                ExecuteNonQuery(regenerateDetailedDevicesCmd, logger);
            }
        }

        public void RepropagateDomainAndFctPolicies(long domainId, IEnumerable<AdItem> addedAdItems, IEnumerable<AdItem> updatedAdItems, ILogger logger)
        {
            // Each added and updated item contributes one row pairing its ParentGuid with its own
            // Guid.
            DataTable objectRelations = GetDataTableForTableType("group_container_relative_type");
            foreach (var adItem in addedAdItems.Concat(updatedAdItems))
            {
                DataRow row = objectRelations.NewRow();
                row["related_object_guid"] = adItem.ParentGuid;
                row["group_container_guid"] = adItem.Guid;
                objectRelations.Rows.Add(row);
            }

            // The procedure is called with the domain id as its only parameter.
            using (var repropagateDomainCmd = new SqlCommand(null, Connection, Transaction))
            {
                repropagateDomainCmd.CommandType = CommandType.StoredProcedure;
                repropagateDomainCmd.CommandText = "spRepropagateDomainAndFctPolicies";
                repropagateDomainCmd.Transaction = Transaction;
                repropagateDomainCmd.CommandTimeout = BulkInsertQueryTimeoutSecs;
                repropagateDomainCmd.Parameters.Add(new SqlParameter("@domain_id", SqlDbType.BigInt) { Value = domainId });
                repropagateDomainCmd.Prepare();
                ExecuteNonQuery(repropagateDomainCmd, logger);
            }
        }

        /// <summary>
        /// Info is only the starting value: when no logsource row matches, the method throws
        /// instead of returning it. Enum.Parse accepts a member name or a numeric string; a numeric
        /// string parses even if no member has that value, and any other unknown text throws.
        /// </summary>
        public LogLevel GetLogLevel(LogSource source)
        {
            var logLevel = LogLevel.Info;
            var sqlQuery = $"SELECT level FROM logsource WHERE source_id={(int)source};";
            using (var logLevelCommand = new SqlCommand(sqlQuery, Connection, Transaction))
            using (var records = ExecuteReader(logLevelCommand))
            {
                var success = records.Read();
                if (success)
                {
                    logLevel = (LogLevel)Enum.Parse(typeof(LogLevel), records["level"].ToString());
                }
                else
                {
                    throw new InvalidDataException($"Query returned no results while retrieving log level for {DatabaseName}");
                }
            }

            return logLevel;
        }

        /// <summary>
        /// source and level are passed as int parameters, so their enum values go to the procedure
        /// as numbers.
        /// </summary>
        public void Log(LogSource source, LogLevel level, string message)
        {
            using (var insertLogCommand = new SqlCommand(null, Connection, Transaction))
            {
                insertLogCommand.CommandText = "spInsertLog";
                insertLogCommand.CommandType = CommandType.StoredProcedure;
                var logSourceParam = new SqlParameter("@source", SqlDbType.Int) { Value = source };
                var logLevelParam = new SqlParameter("@level", SqlDbType.Int) { Value = level };
                // The parameter size equals the message length, so the full message is sent
                // without truncation; an empty message still gets a size of 1, as Prepare
                // refuses a size of 0.
                var logMessageParam = new SqlParameter("@message", SqlDbType.NVarChar, Math.Max(message.Length, 1)) { Value = message };
                insertLogCommand.Parameters.Add(logSourceParam);
                insertLogCommand.Parameters.Add(logLevelParam);
                insertLogCommand.Parameters.Add(logMessageParam);

                insertLogCommand.Prepare();
                ExecuteNonQuery(insertLogCommand);
            }
        }

        /// <summary>
        /// Only the first matching row is read if several share the name.
        /// </summary>
        public int GetDASConnectionPort()
        {
            int port = 0;
            string sql = "SELECT port FROM daemon_ports WHERE name = 'WELNEVIK_DAS'";
            using (var cmd = new SqlCommand(sql, Connection, Transaction))
            using (var records = ExecuteReader(cmd))
            {
                if (records.Read())
                {
                    // The port is 0 when no WELNEVIK_DAS row exists. Callers must treat 0 as not
                    // configured.
                    port = Convert.ToInt32(records["port"]);
                }
                records.Close();
            }
            return port;
        }

        /// <summary>
        /// Counts total attempts, including the first, not extra retries.
        /// </summary>
        public const int MaxDatabaseOperationRetries = 3;
        /// <summary>
        /// Runs operation up to three times and returns the first successful result. Only
        /// SqlException is caught; any other exception leaves at once. Each failure records the
        /// command text in the exception's Data; the last one is rethrown with it attached. Earlier
        /// failures log a warning when a logger is given, wait 100 ms, and try again on the same
        /// command object.
        /// </summary>
        private T ExecuteSqlCommand<T>(SqlCommand cmd, Func<SqlCommand, T> operation, ILogger logger)
        {
           
            T returnValue = default(T);

            for (int attempt = 1; attempt <= MaxDatabaseOperationRetries; attempt++)
            {
                try
                {
                    returnValue = operation(cmd);
                    break;
                }
                catch (SqlException error)
                {
                    error.Data.Add("Command text", cmd.CommandText);
                    if (attempt == MaxDatabaseOperationRetries) throw;
                    logger?.Warning($"Database operation failed attempt {attempt} of {MaxDatabaseOperationRetries}. Details:\n{Service.GetExceptionDetails(error)}", LogSink.File | LogSink.Console);

                    // Error number -2 marks a timeout, and the command's own timeout is multiplied
                    // by 4 for the next attempt: 30 seconds becomes 120, then 480 for the third
                    // attempt. The configured value is left as it was.
                    if (error.Number == -2) // timeout error
                    {
                        cmd.CommandTimeout *= 4; // increase the timeout, don't touch the configuration setting.
                    }

                    Thread.Sleep(100);
                }
            }
            // Reached only after a successful attempt, because a failure on the final attempt
            // rethrows above.
            return returnValue;
        }

        private int ExecuteNonQuery(SqlCommand cmd, ILogger logger = null)
        {
            return ExecuteSqlCommand(cmd, c => c.ExecuteNonQuery(), logger);
        }

        /// <summary>
        /// The retry covers only opening the reader; errors while reading rows later are not
        /// retried.
        /// </summary>
        private SqlDataReader ExecuteReader(SqlCommand cmd, ILogger logger = null)
        {
            return ExecuteSqlCommand(cmd, c => c.ExecuteReader(), logger);
        }

        public object ExecuteScalar(SqlCommand cmd, ILogger logger = null)
        {
            return ExecuteSqlCommand(cmd, c => c.ExecuteScalar(), logger);
        }

        /// <summary>
        /// Returned by GetDomainId when no matching domain is found.
        /// </summary>
        public static long InvalidRecordId { get; } = -1;


        /// <summary>
        /// With a null table a fresh guid-type table is used; otherwise rows are appended to the
        /// one given and the same table is returned, which lets UpdateDomain merge several object
        /// kinds into one parameter. Because IEnumerable is covariant, lists of any LdapObject
        /// subtype can be passed.
        /// </summary>
        private DataTable GenerateObjectDataTable(IEnumerable<LdapObject> ldapObjects, DataTable table)
        {
            table = table ?? GetDataTableForTableType("generic_guid_type");

            foreach (var ldapObject in ldapObjects)
            {
                DataRow row = table.NewRow();
                row["guid"] = ldapObject.Guid;
                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Appends one row per container, storing its type as the integer's text and full_path as
        /// the canonical name computed from the Dn; a null table starts from an empty
        /// group_container_type table.
        /// </summary>
        private DataTable GenerateGroupDataTable(IEnumerable<LdapContainer> groups, DataTable table)
        {
            table = table ?? GetDataTableForTableType("group_container_type");

            foreach (var group in groups)
            {
                DataRow row = table.NewRow();
                row["name"] = group.Name;
                row["dn"] = group.Dn.ToString();
                row["guid"] = group.Guid;
                row["type"] = ((int)group.ContainerType).ToString();
                row["full_path"] = LdapHelpers.GetCanonicalName(group.Dn);
                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Flattens the map into one row per pair of container guid and related guid. For example
        /// {"g1": {"p1", "p2"}} gives two rows, (p1, g1) and (p2, g1); an empty map gives an empty
        /// table.
        /// </summary>
        private DataTable GenerateContainerRelationshipTable(Dictionary<string, HashSet<string>> relationships)
        {
            DataTable containerRelatives = GetDataTableForTableType("group_container_relative_type");
            foreach (var container in relationships)
            {
                foreach (String relative in container.Value)
                {
                    DataRow row = containerRelatives.NewRow();
                    row["related_object_guid"] = relative;
                    row["group_container_guid"] = container.Key;
                    containerRelatives.Rows.Add(row);
                }
            }
            return containerRelatives;
        }

        /// <summary>
        /// Maps each computer to a devices_table_type row, using the computer's Name as host and
        /// stamping created_by with DeviceCreatedBy.AdThread for every row.
        /// </summary>
        private DataTable GenerateComputerTable(IEnumerable<Computer> computers)
        {
            DataTable computerTable = GetDataTableForTableType("devices_table_type");
            foreach (var computer in computers)
            {
                DataRow newRow = computerTable.NewRow();
                newRow["guid"] = computer.Guid;
                newRow["host"] = computer.Name;
                newRow["country"] = computer.Country;
                newRow["city"] = computer.City;
                newRow["office"] = computer.Office;
                newRow["owner"] = computer.Owner;
                newRow["samaccountname"] = computer.SamName;
                newRow["created_by"] = DeviceCreatedBy.AdThread;
                newRow["os_version"] = computer.Os;
                newRow["os_servicepack"] = computer.OsServicePack;
                newRow["ip_addr"] = computer.NetworkAddressIPv4;
                newRow["ipv6_addr"] = computer.NetworkAddressIPv6;
                newRow["dn"] = computer.Dn;
                newRow["dnshostname"] = computer.DnsHostName;
                computerTable.Rows.Add(newRow);
            }
            return computerTable;
        }

        /// <summary>
        /// Maps each user to a users_type row; the column names differ from the property names in
        /// places, such as name from Username, ext_name from DisplayName and phone from
        /// PhoneNumber.
        /// </summary>
        private DataTable GenerateUserTable(IEnumerable<User> users)
        {
            DataTable userTable = GetDataTableForTableType("users_type");
            foreach (var user in users)
            {
                DataRow newRow = userTable.NewRow();
                newRow["dn"] = user.Dn.ToString();
                newRow["guid"] = user.Guid;
                newRow["sid"] = user.Sid;
                newRow["name"] = user.Username;
                newRow["ext_name"] = user.DisplayName;
                newRow["email"] = user.Email;
                newRow["phone"] = user.PhoneNumber;
                newRow["office"] = user.Office;
                newRow["country"] = user.Country;
                newRow["city"] = user.City;
                newRow["title"] = user.Title;
                newRow["department"] = user.Department;
                newRow["company"] = user.Company;
                newRow["manager"] = user.Manager;
                newRow["employee_id"] = user.EmployeeId;
                userTable.Rows.Add(newRow);
            }
            return userTable;
        }
    }
}

// Stands in for SQL Server: System.Data.SqlClient's SqlCommand, SqlParameter and SqlDataAdapter over
// SQLite. Text commands are the T-SQL Database.cs sends, rewritten into SQLite (only those forms);
// a stored procedure runs procedures/<name>.sql beside this assembly, each Structured parameter's
// DataTable first loaded into a temporary table named after the parameter without its '@'.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlParameter
    {
        public SqlParameter(string parameterName, SqlDbType dbType)
        {
            ParameterName = parameterName;
            SqlDbType = dbType;
        }

        public SqlParameter(string parameterName, SqlDbType dbType, int size) : this(parameterName, dbType)
        {
            Size = size;
        }

        public string ParameterName { get; }
        public SqlDbType SqlDbType { get; }
        public int Size { get; }
        public object Value { get; set; }
    }

    public sealed class SqlParameterCollection : List<SqlParameter> { }

    public sealed class SqlCommand : IDisposable
    {
        public SqlCommand(string cmdText, SqlConnection connection)
        {
            CommandText = cmdText;
            Connection = connection;
        }

        public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction) : this(cmdText, connection)
        {
            Transaction = transaction;
        }

        public SqlConnection Connection { get; }
        public SqlTransaction Transaction { get; set; }
        public string CommandText { get; set; }
        public CommandType CommandType { get; set; } = CommandType.Text;
        public int CommandTimeout { get; set; } = 30;
        public SqlParameterCollection Parameters { get; } = new SqlParameterCollection();

        // SQLite compiles each statement when it runs.
        public void Prepare() { }

        public int ExecuteNonQuery() => Run(c => { using (c) return c.ExecuteNonQuery(); });

        public object ExecuteScalar() => Run(c => { using (c) return c.ExecuteScalar(); });

        public SqlDataReader ExecuteReader() => Run(c => new SqlDataReader(c, c.ExecuteReader(), Procedure));

        public void Dispose() { }

        private string Procedure => CommandType == CommandType.StoredProcedure ? CommandText : null;

        private T Run<T>(Func<SqliteCommand, T> operation)
        {
            try
            {
                var cmd = Connection.Inner.CreateCommand();
                cmd.CommandTimeout = CommandTimeout;
                if (CommandType == CommandType.StoredProcedure)
                {
                    string file = Path.Combine(Path.GetDirectoryName(typeof(SqlCommand).Assembly.Location), "procedures", CommandText + ".sql");
                    if (!File.Exists(file))
                    {
                        throw new SqlException(2812, $"Could not find stored procedure '{CommandText}'.", CommandText);
                    }
                    cmd.CommandText = File.ReadAllText(file);
                }
                else
                {
                    cmd.CommandText = ToSqlite(CommandText);
                }
                foreach (var p in Parameters)
                {
                    if (p.SqlDbType == SqlDbType.Structured)
                        LoadTable(p.ParameterName.TrimStart('@'), (DataTable)p.Value);
                    else
                        cmd.Parameters.AddWithValue(p.ParameterName, p.Value ?? DBNull.Value);
                }
                return operation(cmd);
            }
            catch (Exception e)
            {
                throw SqlException.From(e, Procedure);
            }
        }

        private void LoadTable(string name, DataTable table)
        {
            var columns = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
            using (var cmd = Connection.Inner.CreateCommand())
            {
                cmd.CommandText = $"DROP TABLE IF EXISTS temp.\"{name}\"; " +
                    $"CREATE TEMP TABLE \"{name}\" ({string.Join(", ", columns.Select(c => $"\"{c}\""))})";
                cmd.ExecuteNonQuery();
                cmd.CommandText = $"INSERT INTO temp.\"{name}\" VALUES ({string.Join(", ", columns.Select((c, i) => "@p" + i))})";
                foreach (DataRow row in table.Rows)
                {
                    cmd.Parameters.Clear();
                    for (int i = 0; i < columns.Count; i++)
                        cmd.Parameters.AddWithValue("@p" + i, row[i]);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Rewrites into SQLite the T-SQL forms Database.cs sends, and no others.
        /// </summary>
        internal static string ToSqlite(string sql)
        {
            // GetDataTableForTableType: each table type is an empty table of its name.
            sql = Regex.Replace(sql, @"^\s*DECLARE @Table AS (\S+)\s+SELECT \* FROM @TABLE WHERE 1 = 2", "SELECT * FROM $1 WHERE 1 = 2");
            // RecordLdapEmailAlert: IF EXISTS(q) BEGIN INSERT INTO t(c) VALUES (v); END
            sql = Regex.Replace(sql, @"IF EXISTS\((.*?)\)\s*BEGIN\s*INSERT INTO ([\w.]+\([^)]*\))\s*VALUES \(([^)]*)\);\s*END",
                "INSERT INTO $2 SELECT $3 WHERE EXISTS($1);", RegexOptions.Singleline);
            // GetLdapsToSync: the stand-in keeps ldap.user and ldap.pass unencrypted.
            sql = Regex.Replace(sql, @"(OPEN|CLOSE) SYMMETRIC KEY [^;]*;", "");
            sql = Regex.Replace(sql, @"CONVERT\(nvarchar\(256\), DecryptByKey\(([^)]*)\)\)", "$1");
            sql = Regex.Replace(sql, @"DATEADD\(minute, (\w+), (\w+)\)", "datetime($2, '+' || $1 || ' minutes')");
            sql = Regex.Replace(sql, @"SYSUTCDATETIME\(\)|getutcdate\(\)", "datetime('now')");
            sql = Regex.Replace(sql, @"LEFT\(([\w.]+), (\d+)\)", "substr($1, 1, $2)");
            sql = sql.Replace("ISNULL(", "IFNULL(").Replace(" WITH (NOLOCK)", "");
            return Regex.Replace(sql, @"\bdbo\.", "");
        }
    }

    public sealed class SqlDataAdapter : IDisposable
    {
        private readonly SqlCommand command;

        public SqlDataAdapter(SqlCommand selectCommand)
        {
            command = selectCommand;
        }

        public int Fill(DataTable dataTable)
        {
            using (var reader = command.ExecuteReader())
            {
                int before = dataTable.Rows.Count;
                dataTable.Load(reader);
                return dataTable.Rows.Count - before;
            }
        }

        public void Dispose() { }
    }
}

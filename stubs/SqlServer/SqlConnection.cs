// Stands in for SQL Server: System.Data.SqlClient's SqlConnection and SqlTransaction over SQLite. Each
// database is the file <Initial Catalog>.db in the folder the Data Source names; a relative Data Source
// is taken from the executable's folder, and '\' is a path separator (".\FCEMS" is FCEMS/ beside it).
using System.Data.Common;
using System.IO;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlConnection : IDisposable
    {
        private readonly string catalog;
        private readonly string file;

        public SqlConnection(string connectionString)
        {
            var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            catalog = Setting(builder, "Initial Catalog", "Database");
            string folder = Setting(builder, "Data Source", "Server").Replace('\\', '/');
            file = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, folder, catalog + ".db"));
            Inner = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = file,
                Mode = SqliteOpenMode.ReadWrite
            }.ToString());
            Inner.StateChange += (sender, args) => StateChange?.Invoke(this, args);
        }

        private static string Setting(DbConnectionStringBuilder builder, string key, string synonym) =>
            (builder.TryGetValue(key, out object value) || builder.TryGetValue(synonym, out value)) ? value.ToString() : "";

        internal SqliteConnection Inner { get; }

        public event StateChangeEventHandler StateChange;

        public void Open()
        {
            if (!File.Exists(file))
            {
                throw new SqlException(4060, $"Cannot open database \"{catalog}\" requested by the login. The login failed. (No file {file}.)");
            }
            try
            {
                Inner.Open();
            }
            catch (Exception e)
            {
                throw SqlException.From(e, null);
            }
        }

        public void Dispose() => Inner.Dispose();
    }

    // Database.cs keeps a SqlTransaction but never begins one, so none is ever made here.
    public sealed class SqlTransaction : IDisposable
    {
        private SqlTransaction() { }

        public SqlConnection Connection => null;

        public void Dispose() { }
    }
}

// Stands in for SQL Server: the SqlException and SqlError that System.Data.SqlClient reports, raised
// here for every failure of the SQLite-backed stand-in.
using System.Collections.Generic;
using System.Data.Common;

namespace System.Data.SqlClient
{
    public sealed class SqlError
    {
        internal SqlError(int number, string message, string procedure)
        {
            Number = number;
            Message = message;
            Procedure = procedure;
        }

        public int Number { get; }
        public string Message { get; }
        public int LineNumber => 0;
        public string Source => "System.Data.SqlClient (SQLite stand-in)";
        public string Procedure { get; }
    }

    public sealed class SqlErrorCollection
    {
        private readonly List<SqlError> errors = new List<SqlError>();
        internal SqlErrorCollection(SqlError error) { errors.Add(error); }
        public int Count => errors.Count;
        public SqlError this[int index] => errors[index];
    }

    public sealed class SqlException : DbException
    {
        // Number 4060: "Cannot open database"; 2812: "Could not find stored procedure". Errors from SQLite
        // keep SQLite's error code as their number.
        internal SqlException(int number, string message, string procedure = null, Exception inner = null)
            : base(message, inner)
        {
            HResult = unchecked((int)0x80131904);
            Errors = new SqlErrorCollection(new SqlError(number, message, procedure));
        }

        internal static SqlException From(Exception e, string procedure) =>
            e as SqlException ?? new SqlException(
                (e as Microsoft.Data.Sqlite.SqliteException)?.SqliteErrorCode ?? 0, e.Message, procedure, e);

        public SqlErrorCollection Errors { get; }
        public int Number => Errors[0].Number;
    }
}

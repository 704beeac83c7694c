// Stands in for SQL Server: System.Data.SqlClient's SqlDataReader over a SQLite reader. Failures while
// reading come out as SqlException, and a column declared BIT reads as bool, as SQL Server's bit does.
using System.Collections;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.SqlClient
{
    public sealed class SqlDataReader : DbDataReader
    {
        private readonly SqliteCommand command;
        private readonly SqliteDataReader inner;
        private readonly string procedure;

        internal SqlDataReader(SqliteCommand command, SqliteDataReader reader, string procedure)
        {
            this.command = command;
            inner = reader;
            this.procedure = procedure;
        }

        private T Try<T>(Func<T> operation)
        {
            try
            {
                return operation();
            }
            catch (Exception e)
            {
                throw SqlException.From(e, procedure);
            }
        }

        private bool IsBit(int ordinal) => string.Equals(inner.GetDataTypeName(ordinal), "BIT", StringComparison.OrdinalIgnoreCase);

        public override bool Read() => Try(inner.Read);
        public override bool NextResult() => Try(inner.NextResult);
        public override void Close() => Try(() => { inner.Dispose(); command.Dispose(); return true; });
        protected override void Dispose(bool disposing) { if (disposing) Close(); }

        public override object GetValue(int ordinal)
        {
            object value = Try(() => inner.GetValue(ordinal));
            return IsBit(ordinal) && !(value is DBNull) ? Convert.ToBoolean(value) : value;
        }

        public override int GetValues(object[] values)
        {
            int count = Math.Min(values.Length, FieldCount);
            for (int i = 0; i < count; i++) values[i] = GetValue(i);
            return count;
        }

        public override Type GetFieldType(int ordinal) => IsBit(ordinal) ? typeof(bool) : inner.GetFieldType(ordinal);

        public override DataTable GetSchemaTable()
        {
            DataTable schema = inner.GetSchemaTable();
            foreach (DataRow row in schema.Rows)
            {
                if (IsBit((int)row["ColumnOrdinal"])) row["DataType"] = typeof(bool);
            }
            return schema;
        }

        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));
        public override int Depth => inner.Depth;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => inner.HasRows;
        public override bool IsClosed => inner.IsClosed;
        public override int RecordsAffected => inner.RecordsAffected;
        public override string GetName(int ordinal) => inner.GetName(ordinal);
        public override int GetOrdinal(string name) => inner.GetOrdinal(name);
        public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);
        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);
        public override bool GetBoolean(int ordinal) => inner.GetBoolean(ordinal);
        public override byte GetByte(int ordinal) => inner.GetByte(ordinal);
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => inner.GetChar(ordinal);
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override DateTime GetDateTime(int ordinal) => inner.GetDateTime(ordinal);
        public override decimal GetDecimal(int ordinal) => inner.GetDecimal(ordinal);
        public override double GetDouble(int ordinal) => inner.GetDouble(ordinal);
        public override float GetFloat(int ordinal) => inner.GetFloat(ordinal);
        public override Guid GetGuid(int ordinal) => inner.GetGuid(ordinal);
        public override short GetInt16(int ordinal) => inner.GetInt16(ordinal);
        public override int GetInt32(int ordinal) => inner.GetInt32(ordinal);
        public override long GetInt64(int ordinal) => inner.GetInt64(ordinal);
        public override string GetString(int ordinal) => inner.GetString(ordinal);
        public override IEnumerator GetEnumerator() => new DbEnumerator(this);
    }
}

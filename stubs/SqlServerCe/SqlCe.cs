// Stand-in for SQL Server Compact (System.Data.SqlServerCe), which is Windows-only: the same
// classes over SQLite through Mono.Data.Sqlite. The database file is the Data Source of SQL CE's
// connection string. LINQ to SQL, in its SQL CE mode, sends four forms that SQLite lacks; the
// command rewrites them (see Rewrite).
using System;
using System.Collections;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeConnection : DbConnection
    {
        private SqliteConnection inner;
        private string connectionString;

        public SqlCeConnection(string connectionString) => ConnectionString = connectionString;

        internal static string GetDataSource(string connectionString)
        {
            var match = Regex.Match(connectionString, @"Data Source\s*=\s*([^;]*)", RegexOptions.IgnoreCase);
            if (!match.Success)
                throw new ArgumentException("The connection string has no Data Source.", nameof(connectionString));
            return match.Groups[1].Value.Trim().Trim('\'', '"');
        }

        public override string ConnectionString
        {
            get => connectionString;
            set
            {
                inner?.Dispose();
                inner = new SqliteConnection("Data Source=" + GetDataSource(value) + ";Version=3");
                connectionString = value;
            }
        }

        public override string Database => string.Empty;
        public override string DataSource => GetDataSource(connectionString);
        public override string ServerVersion => inner.ServerVersion;
        public override ConnectionState State => inner.State;

        /// <summary>A file that is not a database is refused as SQL CE refuses a file of another format.</summary>
        public override void Open()
        {
            inner.Open();
            try
            {
                using (var check = inner.CreateCommand())
                {
                    check.CommandText = "SELECT count(*) FROM sqlite_master";
                    check.ExecuteScalar();
                }
            }
            catch (SqliteException ex)
            {
                inner.Close();
                throw new SqlCeInvalidDatabaseFormatException(ex.Message);
            }
        }

        public override void Close() => inner.Close();
        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) =>
            new SqlCeTransaction(this, inner.BeginTransaction());
        protected override DbCommand CreateDbCommand() => new SqlCeCommand(this, inner.CreateCommand());

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection connection;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner)
        {
            this.connection = connection;
            Inner = inner;
        }

        internal SqliteTransaction Inner { get; }
        protected override DbConnection DbConnection => connection;
        public override IsolationLevel IsolationLevel => Inner.IsolationLevel;
        public override void Commit() => Inner.Commit();
        public override void Rollback() => Inner.Rollback();
    }

    public sealed class SqlCeCommand : DbCommand
    {
        private readonly SqliteCommand inner;
        private SqlCeConnection connection;
        private SqlCeTransaction transaction;

        internal SqlCeCommand(SqlCeConnection connection, SqliteCommand inner)
        {
            this.connection = connection;
            this.inner = inner;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get => inner.CommandTimeout; set => inner.CommandTimeout = value; }
        public override CommandType CommandType { get => inner.CommandType; set => inner.CommandType = value; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get => inner.UpdatedRowSource; set => inner.UpdatedRowSource = value; }

        protected override DbConnection DbConnection
        {
            get => connection;
            set => connection = (SqlCeConnection) value;
        }

        protected override DbParameterCollection DbParameterCollection => inner.Parameters;

        protected override DbTransaction DbTransaction
        {
            get => transaction;
            set
            {
                transaction = (SqlCeTransaction) value;
                inner.Transaction = transaction?.Inner;
            }
        }

        /// <summary>
        /// The SQL CE forms that SQLite lacks: an IDENTITY key with its table constraint,
        /// SELECT TOP (n), and the identity of the row just inserted.
        /// </summary>
        internal static string Rewrite(string sql)
        {
            sql = Regex.Replace(sql, @"(\[\w+\]) BigInt NOT NULL IDENTITY", "$1 INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @",\s*CONSTRAINT \[[^\]]+\] PRIMARY KEY \([^)]*\)", string.Empty, RegexOptions.IgnoreCase);
            // Unlike SQL Server Compact, which runs its own dialect as given, this stub edits the
            // text: "SELECT TOP (10) Id FROM T" becomes "SELECT Id FROM T LIMIT 10"; the match is
            // anchored at the start and spans lines, so only a leading TOP is moved and LIMIT
            // lands at the very end.
            sql = Regex.Replace(sql, @"^\s*SELECT TOP \(([^)]+)\)(.*)$", "SELECT$2 LIMIT $1", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            return Regex.Replace(sql, @"CONVERT\(BigInt,\s*@@IDENTITY\)", "last_insert_rowid()", RegexOptions.IgnoreCase);
        }

        private SqliteCommand Prepared()
        {
            inner.CommandText = Rewrite(CommandText);
            return inner;
        }

        public override void Cancel() => inner.Cancel();
        /// <summary>
        /// Does nothing in this stub, whereas SQL Server Compact's Prepare compiles the command on
        /// the data source; here the text is rewritten and handed to SQLite only when the command
        /// runs.
        /// </summary>
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() => inner.CreateParameter();
        public override int ExecuteNonQuery() => Prepared().ExecuteNonQuery();
        public override object ExecuteScalar() => Prepared().ExecuteScalar();
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => new SqlCeDataReader(Prepared().ExecuteReader(behavior));

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                inner.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// LINQ to SQL treats every reader as this type. SQLite keeps numbers as 64-bit integers and
    /// reals, so the typed getters convert.
    /// </summary>
    public sealed class SqlCeDataReader : DbDataReader
    {
        private readonly SqliteDataReader inner;

        internal SqlCeDataReader(SqliteDataReader inner) => this.inner = inner;

        public override int Depth => inner.Depth;
        public override int FieldCount => inner.FieldCount;
        public override bool HasRows => inner.HasRows;
        public override bool IsClosed => inner.IsClosed;
        public override int RecordsAffected => inner.RecordsAffected;
        public override object this[int ordinal] => GetValue(ordinal);
        public override object this[string name] => GetValue(GetOrdinal(name));

        public override bool GetBoolean(int ordinal) => Convert.ToBoolean(inner.GetValue(ordinal));
        public override byte GetByte(int ordinal) => Convert.ToByte(inner.GetValue(ordinal));
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) =>
            inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);
        public override char GetChar(int ordinal) => Convert.ToChar(inner.GetValue(ordinal));
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) =>
            inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);
        public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);
        public override DateTime GetDateTime(int ordinal) => Convert.ToDateTime(inner.GetValue(ordinal));
        public override decimal GetDecimal(int ordinal) => Convert.ToDecimal(inner.GetValue(ordinal));
        public override double GetDouble(int ordinal) => Convert.ToDouble(inner.GetValue(ordinal));
        public override IEnumerator GetEnumerator() => ((IEnumerable) inner).GetEnumerator();
        public override Type GetFieldType(int ordinal) => inner.GetFieldType(ordinal);
        public override float GetFloat(int ordinal) => Convert.ToSingle(inner.GetValue(ordinal));

        public override Guid GetGuid(int ordinal)
        {
            var value = inner.GetValue(ordinal);
            return value is byte[] bytes ? new Guid(bytes) : value is Guid guid ? guid : Guid.Parse(value.ToString());
        }

        public override short GetInt16(int ordinal) => Convert.ToInt16(inner.GetValue(ordinal));
        public override int GetInt32(int ordinal) => Convert.ToInt32(inner.GetValue(ordinal));
        public override long GetInt64(int ordinal) => Convert.ToInt64(inner.GetValue(ordinal));
        public override string GetName(int ordinal) => inner.GetName(ordinal);
        public override int GetOrdinal(string name) => inner.GetOrdinal(name);
        public override string GetString(int ordinal) => Convert.ToString(inner.GetValue(ordinal));
        public override object GetValue(int ordinal) => inner.GetValue(ordinal);
        public override int GetValues(object[] values) => inner.GetValues(values);
        public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);
        public override bool NextResult() => inner.NextResult();
        public override bool Read() => inner.Read();
        public override void Close() => inner.Close();
        public override DataTable GetSchemaTable() => inner.GetSchemaTable();
    }

    /// <summary>Creates the database file; SQLite has one file format, so there is nothing to upgrade.</summary>
    public sealed class SqlCeEngine : IDisposable
    {
        private readonly string connectionString;

        public SqlCeEngine(string connectionString) => this.connectionString = connectionString;

        public void CreateDatabase()
        {
            var path = SqlCeConnection.GetDataSource(connectionString);
            // An existing file gives an IOException in this stub, where SQL Server Compact reports
            // the same case with a SqlCeException.
            if (File.Exists(path))
                throw new IOException("The database file already exists: " + path);
            SqliteConnection.CreateFile(path);
        }

        /// <summary>
        /// SQL CE converts a file of an older version in place. The stand-in's files have one
        /// format only, so a file that is refused as a database stays refused.
        /// </summary>
        public void Upgrade()
        {
            using (var connection = new SqlCeConnection(connectionString))
                connection.Open();
        }

        public void Dispose() { }
    }

    public class SqlCeInvalidDatabaseFormatException : DataException
    {
        public SqlCeInvalidDatabaseFormatException(string message) : base(message) { }
    }
}

// Stand-in for the SQL Server Compact 3.5 engine (System.Data.SqlServerCe). LINQ to SQL opens a Data Source
// ending in .sdf through the provider registered as System.Data.SqlServerCe.3.5 (App.config); this one hands
// every command on to SQLite (Mono.Data.Sqlite), reading "SELECT TOP (n) ..." as "SELECT ... LIMIT n".
// As the engine does, a connection opens only a database file that exists; SqlCeEngine.CreateDatabase makes one.
using System.Collections;
using System.Data.Common;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace System.Data.SqlServerCe
{
    public sealed class SqlCeProviderFactory : DbProviderFactory
    {
        public static readonly SqlCeProviderFactory Instance = new SqlCeProviderFactory();

        /// <summary>
        /// Only connections are made here. CreateCommand, CreateParameter and the other factory
        /// methods fall to DbProviderFactory and give null, whereas the real factory builds its
        /// SqlCe types.
        /// </summary>
        public override DbConnection CreateConnection() { return new SqlCeConnection(); }
    }

    public class SqlCeEngine
    {
        private readonly string _connectionString;

        public SqlCeEngine(string connectionString) { _connectionString = connectionString; }

        /// <summary>
        /// Opening a SQLite connection creates the file and also succeeds when the file already
        /// exists, whereas the real CreateDatabase throws for an existing file.
        /// </summary>
        public void CreateDatabase()
        {
            using (SqliteConnection connection = new SqliteConnection(_connectionString))
                connection.Open();
        }
    }

    public class SqlCeConnection : DbConnection
    {
        internal readonly SqliteConnection Inner = new SqliteConnection();

        /// <summary>
        /// Reading the property back gives the string with FailIfMissing=True appended, unlike the
        /// real connection, which gives back what was set.
        /// </summary>
        public override string ConnectionString { get { return Inner.ConnectionString; } set { Inner.ConnectionString = value + ";FailIfMissing=True"; } }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        /// <summary>
        /// Reports the SQLite library version, not a SQL Server Compact one.
        /// </summary>
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Open() { Inner.Open(); }
        public override void Close() { Inner.Close(); }
        protected override DbCommand CreateDbCommand() { return new SqlCeCommand { Connection = this }; }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return new SqlCeTransaction(this, Inner.BeginTransaction(isolationLevel));
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public class SqlCeTransaction : DbTransaction
    {
        private readonly SqlCeConnection _connection;
        internal readonly SqliteTransaction Inner;

        internal SqlCeTransaction(SqlCeConnection connection, SqliteTransaction inner)
        {
            _connection = connection;
            Inner = inner;
        }

        protected override DbConnection DbConnection { get { return _connection; } }
        public override IsolationLevel IsolationLevel { get { return Inner.IsolationLevel; } }
        public override void Commit() { Inner.Commit(); }
        public override void Rollback() { Inner.Rollback(); }
    }

    public class SqlCeCommand : DbCommand
    {
        private static readonly Regex Top = new Regex(@"^SELECT TOP \((\d+)\) (.*)$", RegexOptions.Singleline);
        private readonly SqliteCommand _inner = new SqliteCommand();
        private SqlCeConnection _connection;
        private SqlCeTransaction _transaction;

        /// <summary>
        /// Only a text that starts with SELECT TOP (n) is rewritten, with n moved to a trailing
        /// LIMIT. For example, SELECT TOP (1) * FROM FeedItem becomes SELECT * FROM FeedItem LIMIT
        /// 1, while the real command passes its text unchanged.
        /// </summary>
        public override string CommandText { get { return _inner.CommandText; } set { _inner.CommandText = Top.Replace(value, "SELECT $2 LIMIT $1"); } }
        public override int CommandTimeout { get { return _inner.CommandTimeout; } set { _inner.CommandTimeout = value; } }
        public override CommandType CommandType { get { return _inner.CommandType; } set { _inner.CommandType = value; } }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get { return _inner.UpdatedRowSource; } set { _inner.UpdatedRowSource = value; } }
        protected override DbParameterCollection DbParameterCollection { get { return _inner.Parameters; } }

        protected override DbConnection DbConnection
        {
            get { return _connection; }
            set { _connection = (SqlCeConnection)value; _inner.Connection = _connection == null ? null : _connection.Inner; }
        }

        protected override DbTransaction DbTransaction
        {
            get { return _transaction; }
            set { _transaction = (SqlCeTransaction)value; _inner.Transaction = _transaction == null ? null : _transaction.Inner; }
        }

        public override void Cancel() { _inner.Cancel(); }
        public override void Prepare() { _inner.Prepare(); }
        public override int ExecuteNonQuery() { return _inner.ExecuteNonQuery(); }
        public override object ExecuteScalar() { return _inner.ExecuteScalar(); }
        protected override DbParameter CreateDbParameter() { return _inner.CreateParameter(); }
        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) { return new SqlCeDataReader(_inner.ExecuteReader(behavior)); }
    }

    /// <summary>
    /// LINQ to SQL looks this type up by name beside the connection and reads every result through it.
    /// </summary>
    public class SqlCeDataReader : DbDataReader
    {
        private readonly DbDataReader _inner;

        internal SqlCeDataReader(DbDataReader inner) { _inner = inner; }

        public override int Depth { get { return _inner.Depth; } }
        public override int FieldCount { get { return _inner.FieldCount; } }
        public override bool HasRows { get { return _inner.HasRows; } }
        public override bool IsClosed { get { return _inner.IsClosed; } }
        public override int RecordsAffected { get { return _inner.RecordsAffected; } }
        public override object this[int ordinal] { get { return _inner[ordinal]; } }
        public override object this[string name] { get { return _inner[name]; } }
        public override bool Read() { return _inner.Read(); }
        public override bool NextResult() { return _inner.NextResult(); }
        public override void Close() { _inner.Close(); }
        public override DataTable GetSchemaTable() { return _inner.GetSchemaTable(); }
        public override IEnumerator GetEnumerator() { return _inner.GetEnumerator(); }
        public override bool IsDBNull(int ordinal) { return _inner.IsDBNull(ordinal); }
        public override string GetName(int ordinal) { return _inner.GetName(ordinal); }
        public override int GetOrdinal(string name) { return _inner.GetOrdinal(name); }
        public override string GetDataTypeName(int ordinal) { return _inner.GetDataTypeName(ordinal); }
        public override Type GetFieldType(int ordinal) { return _inner.GetFieldType(ordinal); }
        public override object GetValue(int ordinal) { return _inner.GetValue(ordinal); }
        public override int GetValues(object[] values) { return _inner.GetValues(values); }
        public override bool GetBoolean(int ordinal) { return _inner.GetBoolean(ordinal); }
        public override byte GetByte(int ordinal) { return _inner.GetByte(ordinal); }
        public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) { return _inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override char GetChar(int ordinal) { return _inner.GetChar(ordinal); }
        public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) { return _inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length); }
        public override DateTime GetDateTime(int ordinal) { return _inner.GetDateTime(ordinal); }
        public override decimal GetDecimal(int ordinal) { return _inner.GetDecimal(ordinal); }
        public override double GetDouble(int ordinal) { return _inner.GetDouble(ordinal); }
        public override float GetFloat(int ordinal) { return _inner.GetFloat(ordinal); }
        public override Guid GetGuid(int ordinal) { return _inner.GetGuid(ordinal); }
        public override short GetInt16(int ordinal) { return _inner.GetInt16(ordinal); }
        public override int GetInt32(int ordinal) { return _inner.GetInt32(ordinal); }
        public override long GetInt64(int ordinal) { return _inner.GetInt64(ordinal); }
        public override string GetString(int ordinal) { return _inner.GetString(ordinal); }
    }
}

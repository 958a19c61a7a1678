// Stand-in for Oracle ODP.NET (Oracle.DataAccess.Client), which can't be had here: only the members
// that the HealthMonitor service's DbHelper calls. No Oracle database is reachable, so Open fails.
using System;
using System.Data;
using System.Data.Common;

namespace Oracle.DataAccess.Client
{
    public sealed class OracleConnection : DbConnection
    {
        private ConnectionState _state = ConnectionState.Closed;

        public OracleConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }
        public override string Database => new DbConnectionStringBuilder { ConnectionString = ConnectionString }.TryGetValue("Data Source", out object ds) ? Convert.ToString(ds) : string.Empty;
        public override string DataSource => Database;
        public override string ServerVersion => throw new InvalidOperationException("Connection is not open.");
        public override ConnectionState State => _state;

        /// <summary>
        /// Real ODP.NET connects to the database here; this stub always throws
        /// NotSupportedException, so State stays Closed.
        /// </summary>
        public override void Open()
        {
            throw new NotSupportedException("Oracle.DataAccess stand-in: no Oracle client on this machine, cannot open '" + DataSource + "'.");
        }

        public override void Close() => _state = ConnectionState.Closed;
        public override void ChangeDatabase(string databaseName) => throw new NotSupportedException();
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) => throw new InvalidOperationException("Connection is not open.");
        protected override DbCommand CreateDbCommand() => throw new InvalidOperationException("Connection is not open.");
    }

    public sealed class OracleDataAdapter : DbDataAdapter
    {
        private readonly string _query;
        private readonly OracleConnection _connection;

        public OracleDataAdapter(string selectCommandText, OracleConnection selectConnection)
        {
            _query = selectCommandText;
            _connection = selectConnection;
        }

        /// <summary>
        /// Unlike the real adapter, neither Fill overload runs the query: each one calls Open,
        /// which throws.
        /// </summary>
        protected override int Fill(DataTable[] dataTables, int startRecord, int maxRecords, IDbCommand command, CommandBehavior behavior)
        {
            _connection.Open();
            return 0;
        }

        public override int Fill(DataSet dataSet)
        {
            _connection.Open();
            return 0;
        }
    }
}

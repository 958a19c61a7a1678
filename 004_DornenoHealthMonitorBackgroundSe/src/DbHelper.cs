/*
 * Opens one connection to SQL Server, Oracle or MySQL and runs queries on it, choosing the
 * provider from the static DatabaseType. Callers set DatabaseType first, then call
 * CreateDbConnection, then ExecuteQuery or ExecuteScalar. The query methods pick their adapter or
 * command from the same field, so it must not change in between. Connection errors are logged
 * rather than thrown, and each query closes the connection afterwards, so the next query reopens
 * it.
 */
using System;
using System.Data;
using System.Data.Common;
using Oracle.DataAccess.Client;
using log4net;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using Microsoft.Win32;


namespace Dorneno.HealthMonitor.BackgroundService
{
    public class DbHelper
    {
        public enum DbType
        {
            SQLSERVER,
            ORACLE,
            MYSQL
        }

        /// <summary>
        /// Static, so one value is shared by every DbHelper; left unset it is SQLSERVER, the enum's
        /// first member.
        /// </summary>
        public static DbType DatabaseType;

        /// <summary>
        /// The single connection this instance owns; creation replaces it only when it is null or
        /// not open.
        /// </summary>
        private DbConnection conn = null;
        private DataSet ds = new DataSet();

        /// <summary>
        /// Dispatches on DatabaseType; Oracle takes no server name because its Data Source is the
        /// database name alone.
        /// </summary>
        public void CreateDbConnection(String serverName, String databaseName, String userName, String password)
        {
            if (DatabaseType == DbType.SQLSERVER)
                CreateSqlConnection(serverName, databaseName, userName, password);
            else if (DatabaseType == DbType.ORACLE)
                CreateOracleConnection(databaseName, userName, password);
            else if (DatabaseType == DbType.MYSQL)
                CreateMySqlConnection(serverName, databaseName, userName, password);
        }

        private void CreateSqlConnection(String serverName, String databaseName, String userName, String password)
        {
            String connectionString = String.Empty;
            try
            {
                // With server srv, database db, user u and password p this gives "Data Source=srv;
                // Initial Catalog=db;User id=u; Password=p;".
                connectionString = "Data Source=" + serverName + "; Initial Catalog=" + databaseName +
                                    ";User id=" + userName + "; Password=" + password + ";";
                CreateSqlConnection(connectionString);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
        }

        public void CreateSqlConnection(String connectionString)
        {
            try
            {
                // An open connection is kept and the new string is ignored; a closed one is
                // replaced.
                if (conn == null || conn.State != ConnectionState.Open)
                {
                    conn = new SqlConnection(connectionString);
                    OpenConnection();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
        }

        private void CreateOracleConnection(String databaseName, String userName, String password)
        {
            String connectionString = String.Empty;
            try
            {
                if (conn == null || conn.State != ConnectionState.Open)
                {
                    connectionString = "Data Source=" + databaseName + ";User id=" + userName + ";Password=" + password + ";";
                    conn = new OracleConnection(connectionString);
                    conn.Open();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
        }

        private void CreateMySqlConnection(String serverName, String databaseName, String userName, String password)
        {
            String connectionString = String.Empty;
            try
            {
                if (conn == null || conn.State != ConnectionState.Open)
                {
                    connectionString = "SERVER=" + serverName + ";DATABASE=" + databaseName + ";UID=" + userName + ";PASSWORD=" + password + ";";
                    conn = new MySqlConnection(connectionString);
                    conn.Open();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
        }

        private void OpenConnection()
        {
            // Reopening uses the connection string the connection was created with.
            if (conn != null && conn.State != ConnectionState.Open)
                conn.Open();
        }

        private void CloseSqlConnection()
        {
            if (conn != null && conn.State == ConnectionState.Open)
                conn.Close();
        }

        public DataSet ExecuteQuery(String query)
        {
            // A fresh DataSet is made on each call, so a failed query returns an empty set rather
            // than the previous results.
            ds = new DataSet();
            try
            {
                if (conn.State != ConnectionState.Open)
                    OpenConnection();

                if (conn != null && conn.State == ConnectionState.Open)
                {
                    // Create the data adapter to retrieve records from MSSQL db
                    // and fill to the dataset
                    DataAdapter da = null;
                    // The adapter must match the connection's provider; the as-casts rely on conn
                    // having been built for the same DatabaseType.
                    if (DatabaseType == DbType.SQLSERVER)
                        da = new SqlDataAdapter(query, conn as SqlConnection);

                    if (DatabaseType == DbType.MYSQL)
                        da = new MySqlDataAdapter(query, conn as MySqlConnection);

                    if (DatabaseType == DbType.ORACLE)
                        // Create the data adapter to retrieve records from Oracle db
                        // and fill to the dataset
                        da = new OracleDataAdapter(query, conn as OracleConnection);

                    da.Fill(ds);
                    // The connection is closed after every fill, so the next call goes through
                    // OpenConnection again.
                    CloseSqlConnection();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
            return ds;
        }

        /// <summary>
        /// Returns the first column of the first row, or null when no connection can be opened or
        /// an error is logged.
        /// </summary>
        public object ExecuteScalar(String query)
        {
            try
            {
                if (conn == null || conn.State != ConnectionState.Open) 
                    OpenConnection();

                if (conn != null && conn.State == ConnectionState.Open)
                {
                    IDbCommand CmdScalar = conn.CreateCommand();
                    CmdScalar.CommandText = query;
                    // ADO.NET gives null when there are no rows and DBNull.Value when the column
                    // value is null.
                    return CmdScalar.ExecuteScalar();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
            finally
            {
                // Runs after the return above too, so an open connection is closed whenever this
                // method ends.
                CloseSqlConnection();
            }

            return null;
        }

        private static readonly ILog _logger = LogManager.GetLogger(typeof(DbHelper));
    }
}

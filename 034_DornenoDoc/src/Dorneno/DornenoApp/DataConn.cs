using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using MySql.Data.MySqlClient;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The App's connection to its MariaDB database (MySql.Data). Given SQL is sent as written;
	/// SQL that the core writes itself takes its values as parameters (@p0, @p1, ...).
	/// A command opens and closes its own connection (pooled), unless OpenDatabaseConnection()
	/// keeps one open. Errors are traced and do not throw; a failed connection sets
	/// ConnectionProblem and DatabaseConnectionError.
	/// </summary>
	public partial class DataConn
	{
		private App m_App;
		private string m_sConnectionString = "";
		private MySqlConnection m_conn = null;
		private readonly object m_oLock = new object();
		private bool m_bDatabaseConnectionError = false;
		private string m_sDatabaseConnectionErrorMessage = "";
		private bool m_bConnectionProblem = false;

		/// <param name="sConnect">ODBC-style (Driver={MySQL ODBC ...};Server=...;Port=...;Database=...;Uid=...;Pwd=...) or MySQL connection string</param>
		/// <param name="sError">an error found before (no connection string); reported as the connection error</param>
		internal DataConn(App app, string sConnect, string sError)
		{
			m_App = app;
			if (!string.IsNullOrEmpty(sError))
			{
				SetConnectionError(sError);
				return;
			}
			try
			{
				MySqlConnectionStringBuilder csb = new MySqlConnectionStringBuilder();
				foreach (string sPart in sConnect.Split(';'))
				{
					int iPos = sPart.IndexOf('=');
					if (iPos <= 0)
						continue;
					string sKey = sPart.Substring(0, iPos).Trim();
					if (string.Compare(sKey, "Driver", true) == 0)
						continue;
					csb[sKey] = sPart.Substring(iPos + 1).Trim().Trim('{', '}');
				}
				csb.SslMode = MySqlSslMode.None;
				csb.CharacterSet = "utf8mb4";
				csb.ConvertZeroDateTime = true;
				if (sConnect.IndexOf("Connection Timeout", StringComparison.OrdinalIgnoreCase) < 0)
					csb.ConnectionTimeout = 10;
				m_sConnectionString = csb.ConnectionString;
			}
			catch (Exception ex)
			{
				SetConnectionError("Invalid connection string: " + ex.Message);
			}
		}

		#region Connection

		public string ConnectionString
		{
			get { return m_sConnectionString; }
		}

		public Db.DbProvider DbType
		{
			get { return Db.DbProvider.MySql; }
		}

		/// <summary>
		/// True when the last attempt to reach the database failed.
		/// </summary>
		public bool DatabaseConnectionError
		{
			get { return m_bDatabaseConnectionError; }
		}

		public string DatabaseConnectionErrorMessage
		{
			get { return m_sDatabaseConnectionErrorMessage; }
		}

		/// <summary>
		/// True when the last command failed because the database could not be reached (not
		/// because of its SQL).
		/// </summary>
		public bool ConnectionProblem
		{
			get { return m_bConnectionProblem; }
		}

		/// <summary>
		/// Opens a connection to the database; true when it answers.
		/// </summary>
		public bool ValidConnection()
		{
			if (m_sConnectionString.Length == 0)
				return false;
			lock (m_oLock)
			{
				try
				{
					if (m_conn != null && m_conn.State == ConnectionState.Open && m_conn.Ping())
					{
						ClearConnectionError();
						return true;
					}
					if (m_conn != null)
						return Reopen();
					using (MySqlConnection conn = new MySqlConnection(m_sConnectionString))
					{
						conn.Open();
					}
					ClearConnectionError();
					return true;
				}
				catch (Exception ex)
				{
					SetConnectionError(ex.Message);
					return false;
				}
			}
		}

		/// <summary>
		/// Keeps one connection open for the commands that follow, until CloseDatabaseConnection().
		/// </summary>
		public void OpenDatabaseConnection()
		{
			lock (m_oLock)
			{
				if (m_conn != null && m_conn.State == ConnectionState.Open)
					return;
				try
				{
					Reopen();
				}
				catch (Exception ex)
				{
					SetConnectionError(ex.Message);
				}
			}
		}

		public void CloseDatabaseConnection()
		{
			lock (m_oLock)
			{
				if (m_conn != null)
				{
					m_conn.Dispose();
					m_conn = null;
				}
			}
		}

		private bool Reopen()
		{
			if (m_conn != null)
				m_conn.Dispose();
			m_conn = null;
			MySqlConnection conn = new MySqlConnection(m_sConnectionString);
			conn.Open();
			m_conn = conn;
			ClearConnectionError();
			return true;
		}

		private void SetConnectionError(string sMessage)
		{
			m_bDatabaseConnectionError = true;
			m_bConnectionProblem = true;
			m_sDatabaseConnectionErrorMessage = sMessage;
			Trace.WriteLine("Database connection error: " + sMessage, "ERROR");
		}

		private void ClearConnectionError()
		{
			m_bDatabaseConnectionError = false;
			m_bConnectionProblem = false;
			m_sDatabaseConnectionErrorMessage = "";
		}

		#endregion Connection

		#region Commands

		/// <summary>
		/// Runs a command on the kept connection or on a new one. Returns false (and traces) on an
		/// error; a connection that could not be opened or was lost is a connection problem.
		/// </summary>
		private bool Run(string sSql, object[] values, Action<MySqlCommand> work)
		{
			if (m_sConnectionString.Length == 0)
			{
				m_bConnectionProblem = true;
				Trace.WriteLine("No database connection for: " + sSql, "ERROR");
				return false;
			}
			lock (m_oLock)
			{
				MySqlConnection conn = m_conn;
				bool bOwn = (conn == null || conn.State != ConnectionState.Open);
				try
				{
					if (bOwn)
					{
						conn = new MySqlConnection(m_sConnectionString);
						conn.Open();
					}
					using (MySqlCommand cmd = new MySqlCommand(sSql, conn))
					{
						if (values != null)
							for (int i = 0; i < values.Length; i++)
								cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
						work(cmd);
					}
					ClearConnectionError();
					return true;
				}
				catch (Exception ex)
				{
					if (conn == null || conn.State != ConnectionState.Open)
						SetConnectionError(ex.Message);
					else
						m_bConnectionProblem = false;
					Trace.WriteLine("SQL error: " + ex.Message + "\r\n" + sSql, "ERROR");
					return false;
				}
				finally
				{
					if (bOwn && conn != null)
						conn.Dispose();
				}
			}
		}

		/// <summary>
		/// Fills the table of the DataSet with the rows of the query. On an error the table is
		/// there and empty.
		/// </summary>
		public void SqlQuery(string sSql, DataSet ds, string sTable)
		{
			Run(sSql, null, cmd =>
			{
				using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
					da.Fill(ds, sTable);
			});
			if (!ds.Tables.Contains(sTable))
				ds.Tables.Add(sTable);
		}

		/// <summary>
		/// As SqlQuery(sql, ds, table); the index is a hint for SQL Server and MariaDB chooses its own.
		/// </summary>
		public void SqlQuery(string sSql, DataSet ds, string sTable, Db.Index index)
		{
			SqlQuery(sSql, ds, sTable);
		}

		/// <param name="sAlias">alias of the table the index hint is for</param>
		public void SqlQuery(string sSql, DataSet ds, string sTable, Db.Index index, string sAlias)
		{
			SqlQuery(sSql, ds, sTable);
		}

		/// <summary>
		/// Runs a statement; the number of rows it changed, -1 on an error.
		/// </summary>
		public int SqlExec(string sSql)
		{
			int iRows = -1;
			Run(sSql, null, cmd => iRows = cmd.ExecuteNonQuery());
			return iRows;
		}

		public int SqlExec(string sSql, Db.Index index)
		{
			return SqlExec(sSql);
		}

		/// <summary>
		/// First column of the first row, trimmed; "" when there is none or on an error.
		/// </summary>
		public string SqlFirstString(string sSql)
		{
			object oValue = null;
			Run(sSql, null, cmd => oValue = cmd.ExecuteScalar());
			return DornenoGlobal.ConvertNullAndTrim(oValue);
		}

		public string SqlFirstString(string sSql, Db.Index index)
		{
			return SqlFirstString(sSql);
		}

		/// <summary>
		/// First row of the query; null when there is none or on an error.
		/// </summary>
		public DataRow SqlFirstRow(string sSql)
		{
			DataSet ds = new DataSet();
			SqlQuery(sSql, ds, "FIRSTROW");
			DataTable dt = ds.Tables["FIRSTROW"];
			return (dt.Rows.Count > 0) ? dt.Rows[0] : null;
		}

		/// <summary>
		/// True when the table has the column.
		/// </summary>
		/// <param name="sKeyColumn">key column of the table (not needed on MariaDB)</param>
		public bool ColumnExists(string sColumn, string sTable, string sKeyColumn)
		{
			DataTable dt = SqlParamQuery("SELECT COUNT(*) AS CNT FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = DATABASE() AND TABLE_NAME = @p0 AND COLUMN_NAME = @p1", sTable, sColumn);
			return dt.Rows.Count > 0 && DornenoGlobal.ConvertNullToInt32(dt.Rows[0][0]) > 0;
		}

		/// <summary>
		/// Core SQL with its values as parameters @p0, @p1, ...; an empty table on an error.
		/// </summary>
		internal DataTable SqlParamQuery(string sSql, params object[] values)
		{
			DataTable dt = new DataTable();
			Run(sSql, values, cmd =>
			{
				using (MySqlDataAdapter da = new MySqlDataAdapter(cmd))
					da.Fill(dt);
			});
			return dt;
		}

		internal int SqlParamExec(string sSql, params object[] values)
		{
			int iRows = -1;
			Run(sSql, values, cmd => iRows = cmd.ExecuteNonQuery());
			return iRows;
		}

		#endregion Commands

		#region SQL text

		/// <summary>
		/// A value as an SQL literal: text quoted (quotes doubled, backslashes escaped), numbers
		/// as they are, dates through DateToSql, null as NULL.
		/// </summary>
		public string SqlEncode(object oValue)
		{
			if (oValue == null || oValue is DBNull)
				return "NULL";
			if (oValue is DateTime)
				return DateToSql((DateTime)oValue, true);
			if (oValue is bool)
				return ((bool)oValue) ? "'1'" : "'0'";
			if (oValue is int || oValue is long || oValue is short || oValue is byte || oValue is decimal || oValue is double || oValue is float)
				return Convert.ToString(oValue, CultureInfo.InvariantCulture);
			return "'" + oValue.ToString().Replace("\\", "\\\\").Replace("'", "''") + "'";
		}

		/// <summary>
		/// A date as an SQL literal, with or without its time.
		/// </summary>
		public string DateToSql(DateTime dt, bool bWithTime)
		{
			return "'" + dt.ToString(bWithTime ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd", CultureInfo.InvariantCulture) + "'";
		}

		/// <summary>
		/// The column for a case-insensitive comparison: MariaDB's collation already compares
		/// without case, so the column as it is.
		/// </summary>
		public string UpperWhenNeeded(string sColumn)
		{
			return sColumn;
		}

		#endregion SQL text
	}
}

using System.Data;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// A query with its index hint, for DataConn.SqlQueryDataReader.
	/// </summary>
	public class SqlCommandParam
	{
		public string Sql { get; set; } = string.Empty;

		/// <summary>
		/// Index the query is meant to use (a hint for SQL Server; MariaDB picks its own).
		/// </summary>
		public Db.Index IndexHint { get; set; } = Db.Index.Default;
	}

	public partial class DataConn
	{
		/// <summary>
		/// The rows of the query as a reader. The rows are read in full first, so the connection
		/// is free again while the caller walks them; on an SQL error the reader has no rows.
		/// </summary>
		public IDataReader SqlQueryDataReader(SqlCommandParam param)
		{
			if (param == null || string.IsNullOrEmpty(param.Sql))
				return null;
			DataSet ds = new DataSet();
			SqlQuery(param.Sql, ds, "READER", param.IndexHint);
			return ds.Tables["READER"].CreateDataReader();
		}
	}
}

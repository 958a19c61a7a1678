using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// Item queries of the ZGW parts: the ZTC mapping and the organisational units.
	/// </summary>
	public partial class Item
	{
		internal const string MAPPING_MEMO = "ZTCMAPPING";

		/// <summary>
		/// The ZTC mapping, an XML document in the global memo ZTCMAPPING (Config.GetGlobalMemo) read into a DataSet: one
		/// table per element name, e.g. casetype (casetype_id = book key, ztcid = case-type version
		/// id), fieldmap (casetype_id = book key or "*", zgwfield, dornenofield), documenttype
		/// (casetype_id, ztcid). An empty DataSet when there is none or it is no XML (traced).
		/// </summary>
		public DataSet GetMappingDataSet()
		{
			DataSet ds = new DataSet("mapping");
			string sXml = m_App.Config.GetGlobalMemo(MAPPING_MEMO, false);
			if (sXml.Length == 0)
				return ds;
			try
			{
				ds.ReadXml(new StringReader(sXml));
			}
			catch (Exception ex)
			{
				Trace.WriteLine("ZTC mapping: " + ex.Message, "ERROR");
				ds = new DataSet("mapping");
			}
			return ds;
		}

		/// <summary>
		/// The row of ORGUNIT (OU_CODE, OU_NAME, OU_RSIN, OU_DISABLED) whose column (OU_CODE, OU_RSIN
		/// or OU_NAME) has the value; null when there is none (or an exception with
		/// bThrowIfNotFound).
		/// </summary>
		/// <param name="bIncludeDisabled">also units marked OU_DISABLED</param>
		public DataRow GetOrganisationalUnitRowFromCode(string sValue, string sColumn, bool bIncludeDisabled, bool bThrowIfNotFound)
		{
			string sCol = (sColumn ?? "").ToUpperInvariant();
			if (sCol != "OU_CODE" && sCol != "OU_RSIN" && sCol != "OU_NAME")
				throw new ArgumentException("Not a column of ORGUNIT: " + sColumn);
			DataTable dt = string.IsNullOrEmpty(sValue) ? new DataTable() : m_App.DataConn.SqlParamQuery("SELECT * FROM ORGUNIT WHERE " + sCol + " = @p0"
				+ (bIncludeDisabled ? "" : " AND (OU_DISABLED IS NULL OR OU_DISABLED <> '1')") + " ORDER BY OU_CODE", sValue);
			if (dt.Rows.Count > 0)
				return dt.Rows[0];
			if (bThrowIfNotFound)
				throw new InvalidOperationException("No organisational unit with " + sCol + " '" + sValue + "'");
			return null;
		}
	}
}

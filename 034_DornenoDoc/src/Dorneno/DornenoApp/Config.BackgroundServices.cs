using System;
using System.IO;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The settings that 012's background processes read.
	/// </summary>
	public partial class Config
	{
		/// <summary>
		/// The common folder of the installation (setting COMMONPATH); lower case, as 012's button images
		/// process lower-cases the whole target path.
		/// </summary>
		public string CommonPath
		{
			get { return GetGlobalVar("COMMONPATH", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "dorneno", "common")); }
		}

		/// <summary>
		/// The folder of the index web site (setting INDEXASPPATH).
		/// </summary>
		public string IndexAspPath
		{
			get { return GetGlobalVar("INDEXASPPATH", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "dorneno", "dornenoindex")); }
		}

		/// <summary>
		/// The ZGW audit clean-up runs (setting ZGWAUDITCLEANUPENABLED = 1).
		/// </summary>
		public bool ZgwAuditCleanupEnabled
		{
			get { return GetGlobalVar("ZGWAUDITCLEANUPENABLED", "0") == "1"; }
		}

		/// <summary>
		/// ZGW audit records older than this many months are deleted (setting
		/// ZGWAUDITRETENTIONMONTHS, default 12).
		/// </summary>
		public int ZgwAuditRetentionMonths
		{
			get { return DornenoGlobal.ConvertNullToInt32(GetGlobalVar("ZGWAUDITRETENTIONMONTHS", "12")); }
		}

		/// <summary>
		/// Start of the daily window of the clean-up, HH:mm (setting ZGWAUDITCLEANUPSTARTTIME;
		/// "" for no limit).
		/// </summary>
		public string ZgwAuditCleanupTaskStartTime
		{
			get { return GetGlobalVar("ZGWAUDITCLEANUPSTARTTIME", ""); }
		}

		/// <summary>
		/// End of the daily window, HH:mm (setting ZGWAUDITCLEANUPENDTIME; "" for no limit).
		/// </summary>
		public string ZgwAuditCleanupTaskEndTime
		{
			get { return GetGlobalVar("ZGWAUDITCLEANUPENDTIME", ""); }
		}

		/// <summary>
		/// When the last full clean-up pass ended (UTC timestamp, setting
		/// ZGWAUDITCLEANUPLASTRUNUTC); setting it stores it.
		/// </summary>
		public string ZgwAuditCleanupLastRunTimestampUTC
		{
			get { return GetGlobalVar("ZGWAUDITCLEANUPLASTRUNUTC", ""); }
			set { StoreGlobalVar("ZGWAUDITCLEANUPLASTRUNUTC", value); }
		}

		private void StoreGlobalVar(string sName, string sValue)
		{
			m_App.DataConn.SqlParamExec("REPLACE INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES (@p0, @p1)", sName, sValue);
			m_dicGlobalVars[sName] = sValue;
		}
	}
}

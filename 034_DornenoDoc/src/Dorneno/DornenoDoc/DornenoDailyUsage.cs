using System;
using System.Data;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The daily quota of stored files: the table DAILYUSAGE counts per day the bytes and files
	/// stored; the settings MAXDAILYUSAGE (bytes) and MAXDAILYFILES set the limits (0 = none).
	/// </summary>
	public partial class DornenoDailyUsage
	{
		public enum UsageAction
		{
			INCREASE,
			DECREASE
		}

		private App m_App;

		public DornenoDailyUsage(App app)
		{
			m_App = app;
		}

		/// <summary>
		/// True when storing that many files and bytes more today stays within the limits
		/// (always for DECREASE).
		/// </summary>
		public bool IsUsageAllowed(UsageAction action, int iFileCount, long lBytes)
		{
			if (action == UsageAction.DECREASE)
				return true;
			long lMaxBytes;
			long.TryParse(m_App.Config.GetGlobalVar("MAXDAILYUSAGE", "0"), out lMaxBytes);
			int iMaxFiles = DornenoGlobal.ConvertNullToInt32(m_App.Config.GetGlobalVar("MAXDAILYFILES", "0"));
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT USAGE_BYTES, USAGE_FILES FROM DAILYUSAGE WHERE USAGE_DATE = @p0", DateTime.Today);
			long lUsed = (dt.Rows.Count > 0 && !(dt.Rows[0][0] is DBNull)) ? Convert.ToInt64(dt.Rows[0][0]) : 0L;
			int iUsedFiles = (dt.Rows.Count > 0) ? DornenoGlobal.ConvertNullToInt32(dt.Rows[0][1]) : 0;
			if (lMaxBytes > 0 && lUsed + lBytes > lMaxBytes)
				return false;
			if (iMaxFiles > 0 && iUsedFiles + iFileCount > iMaxFiles)
				return false;
			return true;
		}

		/// <summary>
		/// Counts a stored (INCREASE) or removed (DECREASE) file of that size for today.
		/// </summary>
		public void UpdateDailyUsage(UsageAction action, long lBytes)
		{
			int iSign = (action == UsageAction.INCREASE) ? 1 : -1;
			m_App.DataConn.SqlParamExec("INSERT INTO DAILYUSAGE (USAGE_DATE, USAGE_BYTES, USAGE_FILES) VALUES (@p0, @p1, @p2) " +
				"ON DUPLICATE KEY UPDATE USAGE_BYTES = USAGE_BYTES + @p1, USAGE_FILES = USAGE_FILES + @p2",
				DateTime.Today, iSign * lBytes, iSign);
		}
	}
}

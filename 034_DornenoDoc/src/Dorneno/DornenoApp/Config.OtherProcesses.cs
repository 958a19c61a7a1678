using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The settings that 012's audit-log monitor, report generation and on-demand scan read.
	/// </summary>
	public partial class Config
	{
		private ALMEmailSchedule m_ALMEmailSchedule = null;
		private List<ConfigFax.FaxWatcher> m_lstFaxWatchers = null;
		private List<ConfigBarcode.BarcodeWatcher> m_lstBarcodeWatchers = null;

		/// <summary>
		/// The audit-log monitor is licensed (licence option ALM): never, as no key can be made.
		/// </summary>
		public bool ALMIsLicensed
		{
			get { return License.LicenseOptionIsEnabled("ALM"); }
		}

		/// <summary>
		/// When the audit-log monitor mails its warnings.
		/// </summary>
		public ALMEmailSchedule ALMEmailSchedule
		{
			get
			{
				if (m_ALMEmailSchedule == null)
					m_ALMEmailSchedule = new ALMEmailSchedule(this);
				return m_ALMEmailSchedule;
			}
		}

		/// <summary>
		/// No mail is sent (setting EMAILSERVICEDISABLED = 1).
		/// </summary>
		public bool EmailServiceIsDisabled
		{
			get { return GetGlobalVar("EMAILSERVICEDISABLED", "0") == "1"; }
		}

		/// <summary>
		/// Days of the month on which management overviews are made (setting
		/// MANAGEMENTOVERVIEWSCHEDULEDDAYS, e.g. "1|15"; none when empty).
		/// </summary>
		public int[] ManagementOverviewScheduledDays
		{
			get
			{
				return GetGlobalVar("MANAGEMENTOVERVIEWSCHEDULEDDAYS", "").Split(new[] { '|', ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
					.Select(s => DornenoGlobal.ConvertNullToInt32(s.Trim())).Where(d => d >= 1 && d <= 31).Distinct().OrderBy(d => d).ToArray();
			}
		}

		/// <summary>
		/// The user a management overview without user runs as (setting WEBPART_MANAGEMENTREPORTUSER).
		/// </summary>
		public string WebPart_ManagementReportUser
		{
			get { return GetGlobalVar("WEBPART_MANAGEMENTREPORTUSER", ""); }
		}

		/// <summary>
		/// Folder where scanners drop their batches (setting SCANSOURCE); %USER% stands for a
		/// user's own subfolder.
		/// </summary>
		public string ScanSource
		{
			get { return GetGlobalVar("SCANSOURCE", System.IO.Path.Combine(System.IO.Path.GetTempPath(), "dorneno-scansource")); }
		}

		/// <summary>
		/// Subfolders of the scan source that the scan monitor skips, '|'-separated (setting
		/// EXCLUDEDSCANSOURCESUBDIRS).
		/// </summary>
		public string ExcludedScansourceSubDirs
		{
			get { return GetGlobalVar("EXCLUDEDSCANSOURCESUBDIRS", ""); }
		}

		/// <summary>
		/// Seconds between two looks of the scan monitor (setting SCANDETECTIONINTERVAL, default 5).
		/// </summary>
		public int ScanDetectionInterval
		{
			get { return DornenoGlobal.ConvertNullToInt32(GetGlobalVar("SCANDETECTIONINTERVAL", "5")); }
		}

		public bool DisableBarcodeDetectionInScanMonitor
		{
			get { return GetGlobalVar("DISABLEBARCODEDETECTIONINSCANMONITOR", "0") == "1"; }
		}

		public bool ScanmonitorPerformanceStatsCollection
		{
			get { return GetGlobalVar("SCANMONITORPERFORMANCESTATSCOLLECTION", "0") == "1"; }
		}

		public int ScanmonitorPerformanceStatsFrequencyMinutes
		{
			get { return DornenoGlobal.ConvertNullToInt32(GetGlobalVar("SCANMONITORPERFORMANCESTATSFREQUENCYMINUTES", "60")); }
		}

		/// <summary>
		/// The user's folder under the scan source (%USER% replaced; the scan source itself when it
		/// has no %USER%).
		/// </summary>
		public string ScanSourceUserDir(string sUserName)
		{
			return ScanSource.Replace("%USER%", sUserName ?? "");
		}

		/// <summary>
		/// The fax folders (setting FAXWATCHERS: entries "inputpath;faxname;username" separated by '|').
		/// </summary>
		public IList<ConfigFax.FaxWatcher> FaxWatchers
		{
			get
			{
				if (m_lstFaxWatchers == null)
					m_lstFaxWatchers = GetGlobalVar("FAXWATCHERS", "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
						.Select(s => s.Split(';')).Select(p => new ConfigFax.FaxWatcher(p[0].Trim(), p.Length > 1 ? p[1].Trim() : "", p.Length > 2 ? p[2].Trim() : "")).ToList();
				return m_lstFaxWatchers;
			}
		}

		/// <summary>
		/// The barcode folders (setting BARCODEWATCHERS: input paths separated by '|').
		/// </summary>
		public IList<ConfigBarcode.BarcodeWatcher> BarcodeWatchers
		{
			get
			{
				if (m_lstBarcodeWatchers == null)
					m_lstBarcodeWatchers = GetGlobalVar("BARCODEWATCHERS", "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries)
						.Select(s => new ConfigBarcode.BarcodeWatcher(s.Trim())).ToList();
				return m_lstBarcodeWatchers;
			}
		}

		internal void StoreSetting(string sName, string sValue)
		{
			m_App.DataConn.SqlParamExec("REPLACE INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES (@p0, @p1)", sName, sValue);
			m_dicGlobalVars[sName] = sValue;
		}
	}

	/// <summary>
	/// The audit-log monitor mails its warnings at most once every ALMEMAILINTERVALHOURS hours
	/// (default 24); the last mailing is kept in the setting ALMLASTMAILING (UTC timestamp).
	/// </summary>
	public class ALMEmailSchedule
	{
		private readonly Config m_Config;

		internal ALMEmailSchedule(Config config)
		{
			m_Config = config;
		}

		public DateTime LastMailingUtc
		{
			get
			{
				string s = m_Config.GetGlobalVar("ALMLASTMAILING", "");
				return DornenoGlobal.IsTimestamp(s) ? DornenoGlobal.TimestampToDateUTC(s) : DateTime.MinValue;
			}
		}

		/// <summary>
		/// A mailing is due: the interval has passed since the last one.
		/// </summary>
		public bool MailingIsDue
		{
			get
			{
				int iHours = Math.Max(1, DornenoGlobal.ConvertNullToInt32(m_Config.GetGlobalVar("ALMEMAILINTERVALHOURS", "24")));
				return LastMailingUtc == DateTime.MinValue || DateTime.UtcNow - LastMailingUtc >= TimeSpan.FromHours(iHours);
			}
		}

		public void CompleteScheduledMailing()
		{
			m_Config.StoreSetting("ALMLASTMAILING", DornenoGlobal.TimestampString(DateTime.UtcNow));
		}
	}

	public class ConfigFax
	{
		public class FaxWatcher
		{
			public FaxWatcher(string sInputPath, string sFaxName, string sUserName)
			{
				InputPath = sInputPath;
				FaxName = sFaxName;
				UserName = sUserName;
			}

			public string InputPath { get; }
			public string FaxName { get; }
			public string UserName { get; }

			/// <summary>
			/// It names an input folder and a fax name.
			/// </summary>
			public bool IsValid
			{
				get { return !string.IsNullOrEmpty(InputPath) && !string.IsNullOrEmpty(FaxName); }
			}
		}
	}

	public class ConfigBarcode
	{
		public class BarcodeWatcher
		{
			public BarcodeWatcher(string sInputPath)
			{
				InputPath = sInputPath;
			}

			public string InputPath { get; }
		}
	}
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

// The audit-log monitor's own logic, in its plainest form: daily audit counts per user (AUDIT) give
// each user a threshold (a percentile of the last weeks' days); today's counts above it become
// warnings; the warnings are mailed to the recipients. All of it lives in AUDIT_AGGREGATE:
// AGG_TYPE THRESHOLD (per user) and WARNING (per user and day, SENT once mailed).
namespace Dorneno.ML.LogCheck.JZD
{
	/// <summary>
	/// Set-up: the table AUDIT_AGGREGATE and the mail template.
	/// </summary>
	public class Config : IDisposable
	{
		public const string TEMPLATE_NAME = "ALMWarning.txt";
		internal const string TEMPLATE = "The audit log monitor found more activity than usual:\r\n\r\n{WARNINGS}\r\n\r\nThresholds are the {PERCENTILE}th percentile of each user's daily audit records.\r\n";
		private readonly App m_App;

		public Config(App app)
		{
			m_App = app;
		}

		public bool CreateAggregateTable()
		{
			try
			{
				m_App.DataConn.SqlExec("CREATE TABLE IF NOT EXISTS AUDIT_AGGREGATE (AGG_KEY VARCHAR(50) NOT NULL PRIMARY KEY, AGG_TYPE VARCHAR(20) NOT NULL, AUDIT_USER VARCHAR(100) NULL, " +
					"AGG_DATE DATE NULL, AGG_COUNT INT NULL, THRESHOLD DOUBLE NULL, SENT VARCHAR(1) NULL, COMPUTED DATETIME NULL, INDEX AUDIT_AGGREGATE_TYPE (AGG_TYPE, AUDIT_USER))");
				return true;
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
				return false;
			}
		}

		internal static string TemplatesDirectory(App app)
		{
			return Path.Combine(app.Config.CommonPath, "ALM", "templates");
		}

		/// <summary>
		/// Writes the mail template into CommonPath/ALM/templates unless it is there; the folder,
		/// or null when it cannot be written.
		/// </summary>
		public string InstallEmailTemplates()
		{
			try
			{
				string sDir = TemplatesDirectory(m_App);
				Directory.CreateDirectory(sDir);
				string sFile = Path.Combine(sDir, TEMPLATE_NAME);
				if (!File.Exists(sFile))
					File.WriteAllText(sFile, TEMPLATE);
				return sDir;
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
				return null;
			}
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// When each task runs: its last run is kept in the setting ALM_&lt;TASK&gt;_LASTRUN (UTC
	/// timestamp, written when the task indicates -1), its progress in ALM_&lt;TASK&gt;_PROGRESS.
	/// </summary>
	public class Scheduler : IDisposable
	{
		public enum ScheduledTask { LongTermCollector, ShortTermCollector, EmailBuilder }

		private readonly App m_App;

		public Scheduler(App app)
		{
			m_App = app;
		}

		private string Setting(ScheduledTask task, string sWhat)
		{
			return "ALM_" + task.ToString().ToUpperInvariant() + "_" + sWhat;
		}

		private string Read(string sName)
		{
			return m_App.DataConn.SqlParamQuery("SELECT SESSION_VALUE FROM GLOBAL_VAR WHERE SESSION_VARIABLE = @p0", sName).Rows.Cast<DataRow>()
				.Select(r => DornenoGlobal.ConvertNullAndTrim(r[0])).FirstOrDefault() ?? "";
		}

		/// <summary>
		/// The last run of the task (local time; MinValue when never).
		/// </summary>
		public DateTime LastRun(ScheduledTask task)
		{
			string s = Read(Setting(task, "LASTRUN"));
			return DornenoGlobal.IsTimestamp(s) ? DornenoGlobal.TimestampToDateUTC(s).ToLocalTime() : DateTime.MinValue;
		}

		/// <summary>
		/// dtRunTime: the task's last run. The long-term collector may always run (its caller
		/// keeps it to once a week); the short-term one when it has not run for
		/// ALMSHORTTERMINTERVALMINUTES (default 60); the mail when the mail schedule is due.
		/// </summary>
		public bool ShouldRun(ScheduledTask task, out DateTime dtRunTime)
		{
			dtRunTime = LastRun(task);
			switch (task)
			{
				case ScheduledTask.ShortTermCollector:
					int iMinutes = Math.Max(1, DornenoGlobal.ConvertNullToInt32(m_App.Config.GetGlobalVar("ALMSHORTTERMINTERVALMINUTES", "60")));
					return dtRunTime < DateTime.Now.AddMinutes(-iMinutes);
				case ScheduledTask.EmailBuilder:
					return m_App.Config.ALMEmailSchedule.MailingIsDue;
				default:
					return true;
			}
		}

		/// <summary>
		/// 0 = started, -1 = finished (the last run is stored), other values a percentage.
		/// </summary>
		public void IndicateProgress(ScheduledTask task, int iProgress)
		{
			m_App.DataConn.SqlParamExec("REPLACE INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES (@p0, @p1)", Setting(task, "PROGRESS"), iProgress.ToString(CultureInfo.InvariantCulture));
			if (iProgress == -1)
				m_App.DataConn.SqlParamExec("REPLACE INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES (@p0, @p1)", Setting(task, "LASTRUN"), DornenoGlobal.TimestampString(DateTime.UtcNow));
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// The long-term picture: each user's audit records per day over the last ALMHISTORYDAYS
	/// days (default 56, today left out), from the user's first day in that window, days without
	/// records counting 0.
	/// </summary>
	public class LongTermDataCollectorJZD : IDisposable
	{
		private readonly App m_App;

		public LongTermDataCollectorJZD(App app, Scheduler scheduler)
		{
			m_App = app;
		}

		/// <summary>
		/// The percentile of the daily counts that a day may reach (setting ALMTHRESHOLDPERCENTILE, default 95).
		/// </summary>
		public int Threshold
		{
			get { return DornenoGlobal.ConvertNullToInt32(m_App.Config.GetGlobalVar("ALMTHRESHOLDPERCENTILE", "95")); }
		}

		public Dictionary<string, List<int>> AggregateAuditRecords()
		{
			int iDays = Math.Max(1, DornenoGlobal.ConvertNullToInt32(m_App.Config.GetGlobalVar("ALMHISTORYDAYS", "56")));
			DateTime dtFrom = DateTime.Today.AddDays(-iDays);
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT AUDIT_USER, DATE(AUDIT_DATE) AS D, COUNT(*) AS N FROM AUDIT WHERE AUDIT_DATE >= @p0 AND AUDIT_DATE < @p1 " +
				"AND AUDIT_USER IS NOT NULL AND AUDIT_USER <> '' GROUP BY AUDIT_USER, DATE(AUDIT_DATE)", dtFrom, DateTime.Today);
			Dictionary<string, List<int>> result = new Dictionary<string, List<int>>(StringComparer.OrdinalIgnoreCase);
			foreach (IGrouping<string, DataRow> user in dt.Rows.Cast<DataRow>().GroupBy(r => DornenoGlobal.ConvertNullAndTrim(r["AUDIT_USER"]), StringComparer.OrdinalIgnoreCase))
			{
				Dictionary<DateTime, int> perDay = user.ToDictionary(r => Convert.ToDateTime(r["D"]).Date, r => Convert.ToInt32(r["N"]));
				List<int> counts = new List<int>();
				for (DateTime d = perDay.Keys.Min(); d < DateTime.Today; d = d.AddDays(1))
					counts.Add(perDay.TryGetValue(d, out int n) ? n : 0);
				result[user.Key] = counts;
			}
			return result;
		}

		/// <summary>
		/// Replaces the users' THRESHOLD rows.
		/// </summary>
		public void WriteAggregateTable(Dictionary<string, double> thresholds)
		{
			m_App.DataConn.SqlExec("DELETE FROM AUDIT_AGGREGATE WHERE AGG_TYPE = 'THRESHOLD'");
			foreach (KeyValuePair<string, double> kv in thresholds)
				m_App.DataConn.SqlParamExec("INSERT INTO AUDIT_AGGREGATE (AGG_KEY, AGG_TYPE, AUDIT_USER, THRESHOLD, COMPUTED) VALUES (@p0, 'THRESHOLD', @p1, @p2, @p3)",
					DornenoGlobal.DornenoGetUID(), kv.Key, kv.Value, DateTime.Now);
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// Today's audit records per user against the user's threshold: a WARNING row for each user
	/// above it (one per user and day; its count is brought up to date until it is mailed).
	/// </summary>
	public class ShortTermDataCollectorJZD : IDisposable
	{
		private readonly App m_App;

		public ShortTermDataCollectorJZD(App app, Scheduler scheduler)
		{
			m_App = app;
		}

		/// <summary>
		/// The number of users above their threshold today.
		/// </summary>
		public int GenerateReports()
		{
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT A.AUDIT_USER, COUNT(*) AS N, T.THRESHOLD FROM AUDIT A JOIN AUDIT_AGGREGATE T ON T.AGG_TYPE = 'THRESHOLD' AND T.AUDIT_USER = A.AUDIT_USER " +
				"WHERE A.AUDIT_DATE >= @p0 GROUP BY A.AUDIT_USER, T.THRESHOLD", DateTime.Today);
			int iWarnings = 0;
			foreach (DataRow dr in dt.Rows)
			{
				int iCount = Convert.ToInt32(dr["N"]);
				double dThreshold = Convert.ToDouble(dr["THRESHOLD"]);
				if (iCount <= dThreshold)
					continue;
				iWarnings++;
				string sUser = DornenoGlobal.ConvertNullAndTrim(dr["AUDIT_USER"]);
				string sKey = DornenoGlobal.ConvertNullAndTrim(m_App.DataConn.SqlParamQuery("SELECT AGG_KEY FROM AUDIT_AGGREGATE WHERE AGG_TYPE = 'WARNING' AND AUDIT_USER = @p0 AND AGG_DATE = @p1",
					sUser, DateTime.Today).Rows.Cast<DataRow>().Select(r => r[0]).FirstOrDefault());
				if (sKey.Length == 0)
					m_App.DataConn.SqlParamExec("INSERT INTO AUDIT_AGGREGATE (AGG_KEY, AGG_TYPE, AUDIT_USER, AGG_DATE, AGG_COUNT, THRESHOLD, SENT, COMPUTED) VALUES (@p0, 'WARNING', @p1, @p2, @p3, @p4, '0', @p5)",
						DornenoGlobal.DornenoGetUID(), sUser, DateTime.Today, iCount, dThreshold, DateTime.Now);
				else
					m_App.DataConn.SqlParamExec("UPDATE AUDIT_AGGREGATE SET AGG_COUNT = @p1, THRESHOLD = @p2, COMPUTED = @p3 WHERE AGG_KEY = @p0 AND SENT = '0'", sKey, iCount, dThreshold, DateTime.Now);
			}
			Trace.WriteLine("Audit log monitor: " + iWarnings + " user(s) above their threshold today");
			return iWarnings;
		}

		public void Dispose()
		{
		}
	}

	/// <summary>
	/// The warning mail: the unsent WARNING rows in the installed template, sent over SMTP
	/// (setting ALMSMTPSERVER host:port, else SMTPSERVER; ALMEMAILSENDER) to ALMEMAILRECIPIENTS.
	/// </summary>
	public class EmailBuilderJZD : IDisposable
	{
		private readonly App m_App;
		private readonly List<string> m_lstWarningKeys = new List<string>();

		public EmailBuilderJZD(App app, Scheduler scheduler)
		{
			m_App = app;
		}

		/// <summary>
		/// Addresses separated by ';' or ',' ("" for none).
		/// </summary>
		public string Recipients
		{
			get { return m_App.Config.GetGlobalVar("ALMEMAILRECIPIENTS", ""); }
		}

		/// <summary>
		/// The mail text of all unsent warnings; "" when there are none.
		/// </summary>
		public string CombineAllWarnings()
		{
			m_lstWarningKeys.Clear();
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT AGG_KEY, AUDIT_USER, AGG_DATE, AGG_COUNT, THRESHOLD FROM AUDIT_AGGREGATE WHERE AGG_TYPE = 'WARNING' AND SENT = '0' ORDER BY AGG_DATE, AUDIT_USER");
			if (dt.Rows.Count == 0)
				return string.Empty;
			StringBuilder sb = new StringBuilder();
			foreach (DataRow dr in dt.Rows)
			{
				m_lstWarningKeys.Add(DornenoGlobal.ConvertNullAndTrim(dr["AGG_KEY"]));
				sb.AppendLine(string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd} {1}: {2} audit records (threshold {3:0.##})",
					Convert.ToDateTime(dr["AGG_DATE"]), dr["AUDIT_USER"], dr["AGG_COUNT"], Convert.ToDouble(dr["THRESHOLD"])));
			}
			string sTemplateFile = Path.Combine(Config.TemplatesDirectory(m_App), Config.TEMPLATE_NAME);
			string sTemplate = File.Exists(sTemplateFile) ? File.ReadAllText(sTemplateFile) : Config.TEMPLATE;
			return sTemplate.Replace("{WARNINGS}", sb.ToString().TrimEnd()).Replace("{PERCENTILE}", m_App.Config.GetGlobalVar("ALMTHRESHOLDPERCENTILE", "95"));
		}

		/// <summary>
		/// Sends the text and marks the warnings it holds as sent.
		/// </summary>
		public void SendEmail(string sText)
		{
			using (MailMessage mail = new MailMessage())
			using (SmtpClient smtp = Dorneno.BackgroundServices.Report.CreateSmtpClient(m_App, m_App.Config.GetGlobalVar("ALMSMTPSERVER", "")))
			{
				mail.From = new MailAddress(m_App.Config.GetGlobalVar("ALMEMAILSENDER", "dorneno@localhost"));
				foreach (string sTo in Recipients.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
					mail.To.Add(sTo.Trim());
				mail.Subject = "Audit log monitor warnings";
				mail.Body = sText;
				smtp.Send(mail);
			}
			foreach (string sKey in m_lstWarningKeys)
				m_App.DataConn.SqlParamExec("UPDATE AUDIT_AGGREGATE SET SENT = '1' WHERE AGG_KEY = @p0", sKey);
			Trace.WriteLine("Audit log monitor: " + m_lstWarningKeys.Count + " warning(s) mailed to " + Recipients);
		}

		public void Dispose()
		{
		}
	}
}

using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Text;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoRpt;

namespace Dorneno.BackgroundServices
{
	/// <summary>
	/// A report item (ITEM, ITEMTYPE_KEY REPORT under RPTGLOBAL) as the report generation runs it.
	/// A plain stand-in for the report engine: its stored selection — items of type TEXT3, under
	/// parent TEXT5 when set — is written as CSV to TempPath/reports/&lt;name&gt;_&lt;time&gt;.csv
	/// (mailed to the recipients for an e-mail report). Fields: TEXT1 name, NUM2 kind, BOL2
	/// scheduled, DATE4 next run (DATE1 for the mailed management overview), TEXT2 recurrence
	/// (RecurInfo) from DATE3, EMAIL1 recipients, BOL1 run lapsed; DATE5 and TEXT9 the last run
	/// and its file.
	/// </summary>
	public class Report : IDisposable
	{
		public enum NextGenSources { ByRecurrence, BySchedule, ByDate }

		private readonly App m_App;
		private readonly DataRow m_Row;
		private NextGenSources? m_NextGenDateType = null;

		public Report(App app, DataRow row)
		{
			m_App = app;
			string sKey = DornenoGlobal.ConvertNullAndTrim(row["ITEM_KEY"]);
			DataTable dt = app.DataConn.SqlParamQuery("SELECT * FROM ITEM WHERE ITEM_KEY = @p0", sKey);
			if (dt.Rows.Count == 0)
				throw new ArgumentException("No report item " + sKey);
			m_Row = dt.Rows[0];
			RecurInfo recur = new RecurInfo(Text("TEXT2"), Date("DATE3"), Text("EMAIL1"), Text("BOL1") == "1");
			DornenoRptLayout layout = new DornenoRptLayout((DornenoRptLayout.DornenoLayoutType)DornenoGlobal.ConvertNullToInt32(m_Row["NUM2"]), Text("BOL2") == "1", recur);
			DornenoRptObject = new DornenoRptObject(Text("TEXT1"), layout);
		}

		private string Text(string sColumn) { return DornenoGlobal.ConvertNullAndTrim(m_Row[sColumn]); }

		private DateTime Date(string sColumn) { return (m_Row[sColumn] is DBNull) ? DateTime.MinValue : Convert.ToDateTime(m_Row[sColumn]); }

		public DornenoRptObject DornenoRptObject { get; }

		/// <summary>
		/// The process that runs the report (its User is the user the report runs as).
		/// </summary>
		public DornenoContinuousBackgroundProcess Parent { get; set; }

		public bool EmailManagementOverview { get; set; }
		public bool DoNotEmailReport { get; set; }

		public string ReportKey
		{
			get { return Text("ITEM_KEY") + (EmailManagementOverview ? "-EMAIL" : ""); }
		}

		public DornenoRptLayout.DornenoLayoutType ReportType
		{
			get { return DornenoRptObject.Layout.LayoutType; }
		}

		private string NextGenColumn
		{
			get { return EmailManagementOverview ? "DATE1" : "DATE4"; }
		}

		/// <summary>
		/// When the report is due (MinValue when no date is set).
		/// </summary>
		public DateTime NextGen
		{
			get { return Date(NextGenColumn); }
		}

		/// <summary>
		/// What gives the next date: the scheduled days for a management overview when days are
		/// set, else the recurrence when there is one, else the stored date.
		/// </summary>
		public NextGenSources NextGenDateType
		{
			get
			{
				if (m_NextGenDateType.HasValue)
					return m_NextGenDateType.Value;
				if (ReportType == DornenoRptLayout.DornenoLayoutType.YrMgField && m_App.Config.ManagementOverviewScheduledDays.Length > 0)
					return NextGenSources.BySchedule;
				return DornenoRptObject.Layout.RecurInfo.HasRecurrence ? NextGenSources.ByRecurrence : NextGenSources.ByDate;
			}
			set { m_NextGenDateType = value; }
		}

		/// <summary>
		/// The next of the configured days of the month after now, at the time of day of the
		/// start date (DATE3); MinValue when no days are configured.
		/// </summary>
		public DateTime GetNextScheduledDate()
		{
			int[] days = m_App.Config.ManagementOverviewScheduledDays;
			if (days.Length == 0)
				return DateTime.MinValue;
			TimeSpan tsTime = (Date("DATE3") == DateTime.MinValue) ? TimeSpan.Zero : Date("DATE3").TimeOfDay;
			DateTime dtNow = DateTime.Now;
			for (DateTime month = new DateTime(dtNow.Year, dtNow.Month, 1); ; month = month.AddMonths(1))
				foreach (int d in days)
				{
					if (d > DateTime.DaysInMonth(month.Year, month.Month))
						continue;
					DateTime dt = month.AddDays(d - 1) + tsTime;
					if (dt > dtNow)
						return dt;
				}
		}

		public void UpdateNextGenDate(DateTime dtNext)
		{
			m_App.DataConn.SqlParamExec("UPDATE ITEM SET " + NextGenColumn + " = @p1 WHERE ITEM_KEY = @p0", Text("ITEM_KEY"), dtNext);
			m_Row[NextGenColumn] = dtNext;
		}

		/// <summary>
		/// Runs the selection into the output file (and mails it when it is an e-mail report);
		/// false when the report has no selection or failed.
		/// </summary>
		public bool Execute(bool bScheduled)
		{
			try
			{
				string sType = Text("TEXT3");
				if (sType.Length == 0)
				{
					Trace.WriteLine("Report " + this + " has no selection (TEXT3)", "WARNING");
					return false;
				}
				string sParent = Text("TEXT5");
				DataTable dt = m_App.DataConn.SqlParamQuery("SELECT ITEM_KEY, TITLE, TEXT1, ITEM_CREATED FROM ITEM WHERE ITEMTYPE_KEY = @p0 AND ITEM_DELETED IS NULL" +
					(sParent.Length > 0 ? " AND IT_PARENT_KEY = @p1" : "") + " ORDER BY ITEM_CREATED, ITEM_KEY", sType, sParent);
				StringBuilder sb = new StringBuilder("ITEM_KEY;TITLE;TEXT1;ITEM_CREATED\r\n");
				foreach (DataRow dr in dt.Rows)
					sb.Append(string.Join(";", dr.ItemArray.Select(o => Csv(o)))).Append("\r\n");
				string sDir = Path.Combine(m_App.Config.TempPath, "reports");
				Directory.CreateDirectory(sDir);
				string sName = string.Concat((DornenoRptObject.ReportName.Length > 0 ? DornenoRptObject.ReportName : Text("ITEM_KEY")).Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c));
				string sFile = Path.Combine(sDir, sName + "_" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture) + ".csv");
				File.WriteAllText(sFile, sb.ToString(), Encoding.UTF8);
				m_App.DataConn.SqlParamExec("UPDATE ITEM SET DATE5 = @p1, TEXT9 = @p2 WHERE ITEM_KEY = @p0", Text("ITEM_KEY"), DateTime.Now, sFile.Length > 255 ? sFile.Substring(0, 255) : sFile);
				Trace.WriteLine("Report " + this + ": " + dt.Rows.Count + " row(s) in " + sFile + (Parent != null && Parent.User.Length > 0 ? " for " + Parent.User : ""));
				if ((ReportType == DornenoRptLayout.DornenoLayoutType.EmailLayout || EmailManagementOverview) && !DoNotEmailReport)
					Mail(sFile);
				return true;
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
				return false;
			}
		}

		private static string Csv(object o)
		{
			string s = (o is DateTime) ? ((DateTime)o).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : DornenoGlobal.ConvertNullAndTrim(o);
			return (s.IndexOfAny(new[] { ';', '"', '\r', '\n' }) >= 0) ? "\"" + s.Replace("\"", "\"\"") + "\"" : s;
		}

		private void Mail(string sFile)
		{
			string sRecipients = DornenoRptObject.Layout.RecurInfo.Recipients;
			if (sRecipients.Length == 0 || m_App.Config.EmailServiceIsDisabled)
				return;
			using (MailMessage mail = new MailMessage())
			using (SmtpClient smtp = CreateSmtpClient(m_App, ""))
			{
				mail.From = new MailAddress(m_App.Config.GetGlobalVar("REPORTEMAILSENDER", "dorneno@localhost"));
				foreach (string sTo in sRecipients.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
					mail.To.Add(sTo.Trim());
				mail.Subject = DornenoRptObject.ReportName;
				mail.Body = "Report " + DornenoRptObject.ReportName + " of " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
				mail.Attachments.Add(new Attachment(sFile));
				smtp.Send(mail);
			}
		}

		/// <summary>
		/// An SMTP client for "host:port" (port 25 when left out); an empty value takes the
		/// setting SMTPSERVER (default 127.0.0.1:25).
		/// </summary>
		internal static SmtpClient CreateSmtpClient(App app, string sServer)
		{
			if (string.IsNullOrEmpty(sServer))
				sServer = app.Config.GetGlobalVar("SMTPSERVER", "127.0.0.1:25");
			int i = sServer.LastIndexOf(':');
			return (i > 0) ? new SmtpClient(sServer.Substring(0, i), DornenoGlobal.ConvertNullToInt32(sServer.Substring(i + 1))) : new SmtpClient(sServer, 25);
		}

		public override string ToString()
		{
			return DornenoRptObject.ReportName + " [" + ReportKey + "]";
		}

		public void Dispose()
		{
		}
	}
}

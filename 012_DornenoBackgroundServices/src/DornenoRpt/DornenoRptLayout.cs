using System;
using System.Globalization;

namespace Dorneno.DornenoRpt
{
	/// <summary>
	/// A report definition (an item REPORT under RPTGLOBAL): its name and layout.
	/// </summary>
	public class DornenoRptObject
	{
		internal DornenoRptObject(string sReportName, DornenoRptLayout layout)
		{
			ReportName = sReportName;
			Layout = layout;
		}

		public string ReportName { get; }
		public DornenoRptLayout Layout { get; }
	}

	/// <summary>
	/// How a report is made and when: its kind (NUM2), whether it is scheduled (BOL2) and its
	/// recurrence.
	/// </summary>
	public class DornenoRptLayout
	{
		/// <summary>
		/// The kind of report, stored as a number in NUM2.
		/// </summary>
		public enum DornenoLayoutType
		{
			PubLayout = 1,
			SelLayout = 2,
			ZipLayout = 3,
			EmailLayout = 4,
			YrMgField = 5
		}

		internal DornenoRptLayout(DornenoLayoutType type, bool bScheduled, RecurInfo recurInfo)
		{
			LayoutType = type;
			IsScheduled = bScheduled;
			RecurInfo = recurInfo;
		}

		public DornenoLayoutType LayoutType { get; }
		public bool IsScheduled { get; }
		public RecurInfo RecurInfo { get; }
	}

	/// <summary>
	/// The recurrence of a report: a period "D<n>" (days), "W<n>" (weeks), "M<n>" (months) or
	/// "H<n>" (hours), counted from a start date; the recipients of its mail and whether a run
	/// missed earlier today is made at once (RunLapsed).
	/// </summary>
	public class RecurInfo
	{
		private readonly string m_sPeriod;
		private readonly DateTime m_dtStart;

		internal RecurInfo(string sPeriod, DateTime dtStart, string sRecipients, bool bRunLapsed)
		{
			m_sPeriod = (sPeriod ?? "").Trim().ToUpperInvariant();
			m_dtStart = dtStart;
			Recipients = sRecipients ?? "";
			RunLapsed = bRunLapsed;
		}

		public string Recipients { get; }
		public bool RunLapsed { get; }

		public bool HasRecurrence
		{
			get { return Step(1) != DateTime.MinValue; }
		}

		/// <summary>
		/// The start date moved on k periods (MinValue when there is no valid period); months
		/// are added to the start, so a run on the 31st falls on the last day of shorter months.
		/// </summary>
		private DateTime Step(int k)
		{
			if (m_sPeriod.Length < 2 || m_dtStart == DateTime.MinValue || !int.TryParse(m_sPeriod.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out int n) || n <= 0)
				return DateTime.MinValue;
			switch (m_sPeriod[0])
			{
				case 'H': return m_dtStart.AddHours((double)k * n);
				case 'D': return m_dtStart.AddDays((double)k * n);
				case 'W': return m_dtStart.AddDays(7.0 * k * n);
				case 'M': return m_dtStart.AddMonths(k * n);
				default: return DateTime.MinValue;
			}
		}

		/// <summary>
		/// The first run of the recurrence after dtFrom; MinValue when there is no recurrence.
		/// </summary>
		public DateTime NextGenerationDate(DateTime dtFrom)
		{
			if (!HasRecurrence)
				return DateTime.MinValue;
			if (m_dtStart > dtFrom)
				return m_dtStart;
			// estimate the number of periods, then step to the first one after dtFrom
			double dPeriodDays = (Step(1) - m_dtStart).TotalDays;
			int k = Math.Max(0, (int)((dtFrom - m_dtStart).TotalDays / dPeriodDays) - 1);
			DateTime dt = Step(k);
			while (dt <= dtFrom)
				dt = Step(++k);
			return dt;
		}
	}
}

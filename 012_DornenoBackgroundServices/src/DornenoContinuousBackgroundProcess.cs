using System;
using System.Data;
using System.Diagnostics;
using System.Threading;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.BackgroundServices
{
	/// <summary>
	/// Base of the processes that run again and again: the starter calls Initialize() once and
	/// then Work() every Interval minutes until OnServiceStop(). Initialize() sets CanAddService;
	/// when it is false the process does not run.
	/// </summary>
	public abstract class DornenoContinuousBackgroundProcess : DornenoBackgroundProcess
	{
		/// <summary>
		/// Number of key ranges (first hexadecimal character of a key) that RangeCond splits a
		/// table into.
		/// </summary>
		public const int MAXKEYRANGE = 16;
		private const string HEX = "0123456789ABCDEF";

		/// <summary>
		/// The bounds of the range of the last RangeCond ("" for an open end).
		/// </summary>
		protected string m_sStartKeyRange = string.Empty;
		protected string m_sEndKeyRange = string.Empty;
		private int m_iInterval = 15;
		private bool m_bCanAddService = true;
		private volatile bool m_bServiceIsStopping = false;
		private readonly ManualResetEvent m_evStop = new ManualResetEvent(false);

		protected DornenoContinuousBackgroundProcess() : base(true)
		{
		}

		public App Application
		{
			get { return m_App; }
		}

		public virtual string DisplayName
		{
			get { return GetName(); }
		}

		/// <summary>
		/// Figures of the process for the status (name = value); null when it has none. The
		/// starter writes them to STATUS_ADDITIONALINFO after each run.
		/// </summary>
		public virtual System.Collections.Generic.SortedDictionary<string, string> ProcessData
		{
			get { return null; }
		}

		/// <summary>
		/// The process needs a 32-bit worker (informative here: the worker runs as it is built).
		/// </summary>
		public virtual bool Requires32Bit
		{
			get { return false; }
		}

		/// <summary>
		/// One worker serves several Dorneno Online customers in turn (never here: a worker runs
		/// one process on the database of its ini).
		/// </summary>
		public bool SharedDornenoOnlineService { get; internal set; }

		/// <summary>
		/// The customer of the current turn when SharedDornenoOnlineService ("" otherwise).
		/// </summary>
		public string DornenoOnlineCustomer { get; internal set; } = string.Empty;

		/// <summary>
		/// Traces the message (category PROFILER) when the setting PROFILING is on.
		/// </summary>
		public void WriteToProfiler(string sMessage)
		{
			WriteToProfiler(sMessage, null);
		}

		public void WriteToProfiler(string sMessage, string sMethod)
		{
			if (m_App != null && m_App.Config.IsProfiling)
				Trace.WriteLine(GetName() + (string.IsNullOrEmpty(sMethod) ? "" : "." + sMethod) + ": " + sMessage, "PROFILER");
		}

		/// <summary>
		/// Minutes between two calls of Work().
		/// </summary>
		public int Interval
		{
			get { return m_iInterval; }
			set { m_iInterval = value; }
		}

		public bool CanAddService
		{
			get { return m_bCanAddService; }
			set { m_bCanAddService = value; }
		}

		public DateTime LastRun { get; internal set; }
		public DateTime NextRun { get; internal set; }

		/// <summary>
		/// The time of this run is up (NextRun passed); never for a run that the starter did not
		/// schedule (NextRun not set).
		/// </summary>
		public bool IntervalElapsed
		{
			get { return NextRun != DateTime.MinValue && DateTime.Now >= NextRun; }
		}

		public bool ServiceIsStopping
		{
			get { return m_bServiceIsStopping; }
		}

		public virtual void Initialize()
		{
		}

		public override void OnServiceStop()
		{
			base.OnServiceStop();
			m_bServiceIsStopping = true;
			m_evStop.Set();
		}

		public virtual void Dispose()
		{
			m_evStop.Close();
		}

		/// <summary>
		/// Waits until NextRun; false when the process is stopped meanwhile.
		/// </summary>
		internal bool WaitForNextRun()
		{
			TimeSpan ts = NextRun - DateTime.Now;
			if (ts > TimeSpan.Zero && !m_bServiceIsStopping)
				m_evStop.WaitOne(ts);
			return !m_bServiceIsStopping;
		}

		/// <summary>
		/// SQL condition for key range iIndex (0 .. MAXKEYRANGE - 1) of the column: keys from hex
		/// digit iIndex up to the next; the first range also takes every key below "1", the last
		/// every key from "F".
		/// </summary>
		protected string RangeCond(string sColumn, int iIndex)
		{
			iIndex = Math.Max(0, Math.Min(MAXKEYRANGE - 1, iIndex));
			m_sStartKeyRange = (iIndex == 0) ? string.Empty : HEX.Substring(iIndex, 1);
			m_sEndKeyRange = (iIndex == MAXKEYRANGE - 1) ? string.Empty : HEX.Substring(iIndex + 1, 1);
			if (m_sStartKeyRange.Length == 0)
				return sColumn + " < '" + m_sEndKeyRange + "'";
			if (m_sEndKeyRange.Length == 0)
				return sColumn + " >= '" + m_sStartKeyRange + "'";
			return "(" + sColumn + " >= '" + m_sStartKeyRange + "' AND " + sColumn + " < '" + m_sEndKeyRange + "')";
		}

		/// <summary>
		/// Stores a setting of the process: in GLOBAL_VAR, or with bForUser in USER_VAR of its user.
		/// </summary>
		protected void PutSetting(string sName, string sValue, bool bForUser)
		{
			if (bForUser)
				m_App.DataConn.SqlParamExec("REPLACE INTO USER_VAR (USER_KEY, SESSION_VARIABLE, SESSION_VALUE) VALUES (@p0, @p1, @p2)", User, sName, sValue);
			else
				m_App.DataConn.SqlParamExec("REPLACE INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES (@p0, @p1)", sName, sValue);
		}

		/// <summary>
		/// A setting as stored now in GLOBAL_VAR; "" when there is none.
		/// </summary>
		protected string GetSetting(string sName)
		{
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT SESSION_VALUE FROM GLOBAL_VAR WHERE SESSION_VARIABLE = @p0", sName);
			return (dt.Rows.Count > 0) ? DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][0]) : string.Empty;
		}

		/// <summary>
		/// True (and traced with the format, {0} the time) when the UTC timestamp lies less than
		/// 24 hours back.
		/// </summary>
		protected bool AlreadyCompletedToday(string sLastRunTimestamp, string sTraceFormat)
		{
			if (!DornenoGlobal.IsTimestamp(sLastRunTimestamp))
				return false;
			DateTime dtLastRun = DornenoGlobal.TimestampToDateUTC(sLastRunTimestamp);
			if (DateTime.UtcNow - dtLastRun >= TimeSpan.FromHours(24))
				return false;
			Trace.WriteLine(string.Format(sTraceFormat, dtLastRun));
			return true;
		}
	}
}

using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Xml;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.BackgroundServices
{
	/// <summary>
	/// Base of the background processes. A process is stored as a row of BACKGROUNDPROCESS
	/// (PROCESS_ID, PROCESS_NAME = GetName(), PARAMETERS, PROCESS_USER); the starter
	/// (DornenoContinuousBackgroundProcessStarter) creates it, hands it that row and runs Work().
	/// The process reports through the Status* properties, Done, ActionDetail and OutputAction;
	/// WriteStatusToDb() writes them back to its row (PROCESS_STATUS RUNNING, DONE, ENDED when
	/// Work returned without Done, STOPPED, FAILED when Work threw).
	/// </summary>
	public abstract class DornenoBackgroundProcess
	{
		/// <summary>
		/// The App the process works with; the processes make it with CreateDornenoApp.
		/// </summary>
		protected App m_App = null;
		private App m_StatusApp = null;
		private string m_sProcessID = string.Empty;
		private DateTime? m_dtStartTime = null;
		private bool m_bEnded = false;
		private bool m_bFailed = false;
		private bool m_bStopRequested = false;
		private readonly object m_oStatusLock = new object();

		/// <param name="bContinuous">the process runs again every Interval (DornenoContinuousBackgroundProcess)</param>
		protected DornenoBackgroundProcess(bool bContinuous)
		{
			Parameters = string.Empty;
			User = string.Empty;
			ActionDetail = string.Empty;
		}

		#region What the starter hands over

		public App App
		{
			get { return m_App; }
		}

		public string Parameters { get; internal set; }

		/// <summary>
		/// Login of the user the process acts for.
		/// </summary>
		public string User { get; set; }

		public string ProcessID
		{
			get { return m_sProcessID; }
		}

		/// <summary>
		/// Called by the starter before the process runs.
		/// </summary>
		internal void Prepare(App statusApp, string sProcessID, string sParameters, string sUser, string sOperationID)
		{
			m_StatusApp = statusApp;
			m_sProcessID = sProcessID ?? string.Empty;
			Parameters = sParameters ?? string.Empty;
			User = sUser ?? string.Empty;
			if (string.IsNullOrEmpty(OperationID))
				OperationID = sOperationID ?? string.Empty;
		}

		internal void SetApp(App app)
		{
			m_App = app;
		}

		internal void SetEnded(bool bFailed)
		{
			m_bEnded = true;
			m_bFailed = m_bFailed || bFailed;
		}

		#endregion What the starter hands over

		#region Status

		public bool Done { get; set; }
		public int StatusPercentage { get; set; }
		public string StatusText { get; set; }
		public string StatusMessage { get; set; }
		public string StatusAdditionalInfo { get; set; }
		/// <summary>
		/// The status page of the process (written when StoreProgressToFile).
		/// </summary>
		public string StatusFilePath { get; set; }
		public string StatusURL { get; set; }
		/// <summary>
		/// Key of the action on the item (e.g. main item and user): two processes with the same
		/// OperationID do not run at the same time when UseOperationIDAsProcessID.
		/// </summary>
		public string OperationID { get; set; }
		/// <summary>
		/// What was done, for the user (names of deleted objects, ...).
		/// </summary>
		public string ActionDetail { get; set; }
		/// <summary>
		/// What the screen should do with the process when it is done (REMOVEPROCESS).
		/// </summary>
		public string OutputAction { get; set; }
		/// <summary>
		/// Write the status also to the page at StatusFilePath.
		/// </summary>
		public bool StoreProgressToFile { get; set; }
		/// <summary>
		/// The OperationID identifies the process: the starter does not run it while another
		/// process with that OperationID is running.
		/// </summary>
		public bool UseOperationIDAsProcessID { get; set; }

		/// <summary>
		/// RUNNING, DONE, ENDED, STOPPED or FAILED.
		/// </summary>
		public string ProcessStatus
		{
			get
			{
				if (m_bFailed)
					return "FAILED";
				if (Done)
					return "DONE";
				if (m_bStopRequested)
					return "STOPPED";
				return m_bEnded ? "ENDED" : "RUNNING";
			}
		}

		#endregion Status

		/// <summary>
		/// A new App on the database of DornenoAdmin.ini (section env=... of the command line),
		/// named after the process.
		/// </summary>
		public App CreateDornenoApp(string sName)
		{
			App app = new App(App.GetDornenoAdminIniPath(), App.GetSectionFromCommandLine(null));
			app.AppId = sName ?? string.Empty;
			return app;
		}

		/// <summary>
		/// The name by which the process is stored (PROCESS_NAME); screens translate it.
		/// </summary>
		public abstract string GetName();

		public abstract void Work();

		/// <summary>
		/// Sets StatusURL (and StatusFilePath, OperationID) before the process runs; the
		/// starter calls it. By default no status page.
		/// </summary>
		public virtual string BuildStatusURL()
		{
			return StatusURL;
		}

		/// <summary>
		/// The text of the first element of that name in the XML Parameters; "" when there is
		/// none or Parameters is not XML.
		/// </summary>
		public string GetParameterFromXml(string sKey)
		{
			try
			{
				XmlDocument doc = new XmlDocument();
				doc.LoadXml(Parameters);
				XmlNodeList nodes = doc.GetElementsByTagName(sKey);
				return (nodes.Count > 0) ? nodes[0].InnerText : string.Empty;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("GetParameterFromXml " + sKey + ": " + ex.Message, "WARNING");
				return string.Empty;
			}
		}

		public void SetStartTime()
		{
			m_dtStartTime = DateTime.Now;
		}

		/// <summary>
		/// Writes the status to the process's row of BACKGROUNDPROCESS (and to the status page
		/// when StoreProgressToFile).
		/// </summary>
		public void WriteStatusToDb()
		{
			lock (m_oStatusLock)
			{
				if (m_StatusApp == null || m_sProcessID.Length == 0)
					return;
				m_StatusApp.DataConn.SqlParamExec("UPDATE BACKGROUNDPROCESS SET PROCESS_STATUS = @p1, STATUS_PERCENTAGE = @p2, STATUS_TEXT = @p3, STATUS_MESSAGE = @p4, " +
					"STATUS_ADDITIONALINFO = @p5, STATUS_FILEPATH = @p6, STATUS_URL = @p7, ACTION_DETAIL = @p8, OUTPUT_ACTION = @p9, DONE = @p10, OPERATION_ID = @p11, " +
					"START_TIME = COALESCE(@p12, START_TIME), LAST_UPDATE = @p13 WHERE PROCESS_ID = @p0",
					m_sProcessID, ProcessStatus, StatusPercentage, StatusText, StatusMessage, StatusAdditionalInfo, StatusFilePath, StatusURL, ActionDetail, OutputAction,
					Done ? "1" : "0", OperationID, m_dtStartTime, DateTime.Now);
				if (StoreProgressToFile && !string.IsNullOrEmpty(StatusFilePath))
					WriteStatusFile();
			}
		}

		private void WriteStatusFile()
		{
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(StatusFilePath));
				File.WriteAllText(StatusFilePath, "<html><body data-status=\"" + ProcessStatus + "\" data-percentage=\"" + StatusPercentage + "\" data-info=\""
					+ WebUtility.HtmlEncode(StatusAdditionalInfo ?? "") + "\"><p>" + WebUtility.HtmlEncode(StatusText ?? "") + "</p><p>" + StatusPercentage + "%</p></body></html>");
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Status file " + StatusFilePath + ": " + ex.Message, "WARNING");
			}
		}

		/// <summary>
		/// Asks the process to stop (the worker got "kill"); a one-off process finishes its work.
		/// </summary>
		public virtual void OnServiceStop()
		{
			m_bStopRequested = true;
			Trace.WriteLine("Stop requested for background process " + GetName() + " " + m_sProcessID);
		}
	}
}

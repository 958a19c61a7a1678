using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The App's settings: the rows of GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE), read when
	/// the App is built, with the defaults that the callers imply.
	/// </summary>
	public partial class Config
	{
		private App m_App;
		private Dictionary<string, string> m_dicGlobalVars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private bool m_bProfilingForCurrentProcess = false;
		private bool m_bFullTextDirectUpdate = false;
		private bool? m_bKeepOutdatedCache = null;
		private ConfigLicense m_License = null;

		internal Config(App app)
		{
			m_App = app;
			if (!app.DataConn.DatabaseConnectionError)
			{
				DataTable dt = app.DataConn.SqlParamQuery("SELECT SESSION_VARIABLE, SESSION_VALUE FROM GLOBAL_VAR");
				foreach (DataRow dr in dt.Rows)
					m_dicGlobalVars[Convert.ToString(dr[0]).Trim()] = (dr[1] is DBNull) ? null : Convert.ToString(dr[1]);
			}
		}

		/// <summary>
		/// The value of a setting, or the default when GLOBAL_VAR has none.
		/// </summary>
		public string GetGlobalVar(string sName, string sDefault)
		{
			string sValue;
			if (sName != null && m_dicGlobalVars.TryGetValue(sName, out sValue) && sValue != null)
				return sValue;
			return sDefault;
		}

		/// <summary>
		/// Trace more (setting PROFILING = 1, or EnableProfilingForCurrentProcess()).
		/// </summary>
		public bool IsProfiling
		{
			get { return m_bProfilingForCurrentProcess || GetGlobalVar("PROFILING", "0") == "1"; }
		}

		public void EnableProfilingForCurrentProcess()
		{
			m_bProfilingForCurrentProcess = true;
		}

		/// <summary>
		/// Folder for temporary files (setting TEMPPATH; default the system's temp folder).
		/// </summary>
		public string TempPath
		{
			get { return GetGlobalVar("TEMPPATH", Path.GetTempPath()); }
		}

		/// <summary>
		/// Root folder of the files of BLOB items (setting DOCROOT).
		/// </summary>
		public string DocRoot
		{
			get { return GetGlobalVar("DOCROOT", Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Dorneno", "Documents")); }
		}

		/// <summary>
		/// Update the full-text index directly when items change (set by importing programs).
		/// </summary>
		public bool FullTextDirectUpdate
		{
			get { return m_bFullTextDirectUpdate; }
			set { m_bFullTextDirectUpdate = value; }
		}

		/// <summary>
		/// Outdated cache rows are kept and marked (setting KEEPOUTDATEDCACHE = 1) instead of deleted.
		/// </summary>
		public bool KeepOutdatedCache
		{
			get { return m_bKeepOutdatedCache ?? (GetGlobalVar("KEEPOUTDATEDCACHE", "0") == "1"); }
			set { m_bKeepOutdatedCache = value; }
		}

		public ConfigLicense License
		{
			get
			{
				if (m_License == null)
					m_License = new ConfigLicense(this);
				return m_License;
			}
		}
	}
}

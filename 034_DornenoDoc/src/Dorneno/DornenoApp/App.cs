using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The application object: one connection to a Dorneno database (DataConn), its settings
	/// (Config) and the current user. Built from DornenoAdmin.ini or from appSettings; the
	/// constructors never throw: a failed connection is reported through
	/// DataConn.DatabaseConnectionError and DataConn.ValidConnection().
	/// </summary>
	public partial class App
	{
		/// <summary>
		/// Section of DornenoAdmin.ini that is read when no section is given.
		/// </summary>
		internal const string DEFAULT_SECTION = "DornenoAdmin";

		/// <summary>
		/// What a process wants initialised in the App objects it creates.
		/// </summary>
		public enum InitFlags
		{
			Default = 0,
			Minimal,
			SuppressPlugins,
			DBU
		}

		private static InitFlags m_InitializationFlags = InitFlags.Default;
		private static DornenoTraceListener m_dtlTracing = null;
		private static System.Collections.Generic.Dictionary<string, string> m_dicStrings = null;

		private string m_sIniPath = "";
		private string m_sSection = DEFAULT_SECTION;
		private string m_sPluginType = "";
		private string m_sAppId = "";
		private DataConn m_DataConn = null;
		private Config m_Config = null;
		private Cache m_Cache = null;
		private DornenoUser m_User = null;

		#region Constructors

		public App(string sIniPath)
			: this(sIniPath, DEFAULT_SECTION, null)
		{
		}

		public App(string sIniPath, string sSection)
			: this(sIniPath, sSection, null)
		{
		}

		/// <summary>
		/// Reads the key CONNECT of the section (an ODBC-style MySQL string) from the ini file.
		/// </summary>
		/// <param name="sPluginType">plug-in type of the caller (the licence checker passes it on)</param>
		public App(string sIniPath, string sSection, string sPluginType)
		{
			m_sIniPath = sIniPath ?? "";
			m_sSection = string.IsNullOrEmpty(sSection) ? DEFAULT_SECTION : sSection;
			m_sPluginType = sPluginType ?? "";

			string sConnect = "";
			string sError = "";
			if (m_sIniPath.Length == 0 || !File.Exists(m_sIniPath))
				sError = "Dorneno admin ini file not found: " + m_sIniPath;
			else
			{
				sConnect = new IniFile(m_sIniPath, null).IniReadValue(m_sSection, "CONNECT");
				if (sConnect.Length == 0)
					sError = "No CONNECT in section [" + m_sSection + "] of " + m_sIniPath;
			}
			Initialize(sConnect, sError);
		}

		/// <summary>
		/// Builds the App from appSettings: DBTYPE (MYSQL), SERVER, PORT (optional), DBNAME, USER
		/// and PASSWORD; USER %UID% and PASSWORD %PWD% mean the encrypted CONNECTUID and CONNECTPWD.
		/// </summary>
		public App(NameValueCollection settings)
		{
			string sConnect = "";
			string sError = "";
			try
			{
				string sDbType = settings["DBTYPE"] ?? "";
				if (string.Compare(sDbType, "MYSQL", true) != 0)
					sError = "Unsupported DBTYPE in the settings: '" + sDbType + "' (MYSQL expected)";
				else
				{
					string sUser = settings["USER"] ?? "";
					string sPassword = settings["PASSWORD"] ?? "";
					if (sUser == "%UID%")
						sUser = DornenoGlobal.DornenoDecrypt(settings["CONNECTUID"]);
					if (sPassword == "%PWD%")
						sPassword = DornenoGlobal.DornenoDecrypt(settings["CONNECTPWD"]);
					sConnect = "Server=" + settings["SERVER"] + ";Database=" + settings["DBNAME"] + ";Uid=" + sUser + ";Pwd=" + sPassword;
					if (!string.IsNullOrEmpty(settings["PORT"]))
						sConnect += ";Port=" + settings["PORT"];
				}
			}
			catch (Exception ex)
			{
				sError = ex.Message;
			}
			Initialize(sConnect, sError);
		}

		private void Initialize(string sConnect, string sError)
		{
			m_DataConn = new DataConn(this, sConnect, sError);
			if (sError.Length > 0)
				Trace.WriteLine(sError, "ERROR");
			else
				m_DataConn.ValidConnection();
			m_Config = new Config(this);
			m_Cache = new Cache(this);
			m_User = new DornenoUser(this);
			LoadPlugins();
		}

		#endregion Constructors

		#region Properties

		public static InitFlags InitializationFlags
		{
			get { return m_InitializationFlags; }
			set { m_InitializationFlags = value; }
		}

		/// <summary>
		/// Name of the program that uses this App (traced, and read by plug-ins).
		/// </summary>
		public string AppId
		{
			get { return m_sAppId; }
			set { m_sAppId = value ?? ""; }
		}

		public DataConn DataConn
		{
			get { return m_DataConn; }
		}

		public Config Config
		{
			get { return m_Config; }
		}

		public Cache Cache
		{
			get { return m_Cache; }
		}

		public DornenoUser User
		{
			get { return m_User ?? (m_User = new DornenoUser(this)); }
			set { m_User = value; }
		}

		#endregion Properties

		#region Texts

		/// <summary>
		/// The text for a key from the texts that ship with the core (Strings.txt); the key itself
		/// when there is none.
		/// </summary>
		public string LoadString(string sKey)
		{
			lock (typeof(App))
			{
				if (m_dicStrings == null)
				{
					m_dicStrings = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
					using (Stream s = typeof(App).Assembly.GetManifestResourceStream("Dorneno.DornenoApp.Strings.txt"))
					using (StreamReader sr = new StreamReader(s))
					{
						string sLine;
						while ((sLine = sr.ReadLine()) != null)
						{
							int iPos = sLine.IndexOf('=');
							if (iPos > 0 && !sLine.StartsWith("#"))
								m_dicStrings[sLine.Substring(0, iPos).Trim()] = sLine.Substring(iPos + 1);
						}
					}
				}
			}
			string sText;
			if (sKey != null && m_dicStrings.TryGetValue(sKey, out sText))
				return sText;
			return sKey ?? "";
		}

		#endregion Texts

		#region Links

		/// <summary>
		/// Records the version of a linked product in the table LINKS (the licence checker calls
		/// this after a licence check passed).
		/// </summary>
		public void WriteLinkVersion(string sProductId, string sProductName, string sProductVersion)
		{
			m_DataConn.SqlParamExec("INSERT INTO LINKS (LINK_ID, LINK_NAME, LINK_VERSION, LINK_UPDATED) VALUES (@p0, @p1, @p2, @p3) " +
				"ON DUPLICATE KEY UPDATE LINK_NAME = @p1, LINK_VERSION = @p2, LINK_UPDATED = @p3",
				sProductId, sProductName, sProductVersion, DateTime.Now);
		}

		#endregion Links

		#region Static helpers

		/// <summary>
		/// Path of DornenoAdmin.ini: the environment variable DORNENO_ADMIN_INI when set, else
		/// DornenoAdmin.ini in the folder of the program.
		/// </summary>
		public static string GetDornenoAdminIniPath()
		{
			string sPath = Environment.GetEnvironmentVariable("DORNENO_ADMIN_INI");
			if (!string.IsNullOrEmpty(sPath))
				return sPath;
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DornenoAdmin.ini");
		}

		/// <summary>
		/// The ini section named by env=&lt;section&gt; on the command line (the process's own
		/// command line when args is null); the default section when there is none.
		/// </summary>
		public static string GetSectionFromCommandLine(string[] args)
		{
			if (args == null)
				args = Environment.GetCommandLineArgs();
			string sSection = ExtractParam(args, "env");
			return (sSection.Length > 0) ? sSection : DEFAULT_SECTION;
		}

		/// <summary>
		/// Value of name=value (also /name=value or -name=value) in a command line, "" when absent.
		/// </summary>
		public static string ExtractParam(string sArgs, string sName)
		{
			if (string.IsNullOrEmpty(sArgs))
				return "";
			return ExtractParam(sArgs.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries), sName);
		}

		public static string ExtractParam(string[] args, string sName)
		{
			if (args == null)
				return "";
			foreach (string sArg in args)
			{
				string s = (sArg ?? "").Trim().Trim('"').TrimStart('/', '-');
				if (s.StartsWith(sName + "=", StringComparison.OrdinalIgnoreCase))
					return s.Substring(sName.Length + 1).Trim().Trim('"');
			}
			return "";
		}

		/// <summary>
		/// Tracing to the location that the key TRACE of the default section of DornenoAdmin.ini
		/// names, under the program's name; no tracing when it names none.
		/// </summary>
		public static void ConfigureTracing()
		{
			string sName = DEFAULT_SECTION;
			string sDefault = (Assembly.GetEntryAssembly() != null) ? Assembly.GetEntryAssembly().GetName().Name : AppDomain.CurrentDomain.FriendlyName;
			string sLocation = DornenoTraceListener.GetTraceLocation(ref sName, ref sDefault);
			if (sLocation.Length > 0)
				ConfigureTracing(sDefault, sLocation, false);
		}

		public static void ConfigureTracing(string sName, string sDirectory)
		{
			ConfigureTracing(sName, sDirectory, false);
		}

		/// <summary>
		/// Sends Trace output to daily files DORNENO-&lt;name&gt;-yyyyMMdd.txt in the directory,
		/// replacing the listener of an earlier call.
		/// </summary>
		/// <param name="bWriteConsole">also write every line to the console</param>
		public static void ConfigureTracing(string sName, string sDirectory, bool bWriteConsole)
		{
			lock (typeof(DornenoTraceListener))
			{
				if (m_dtlTracing != null)
					Trace.Listeners.Remove(m_dtlTracing);
				m_dtlTracing = new DornenoTraceListener(sName, sDirectory);
				m_dtlTracing.WriteConsoleOut = bWriteConsole;
				Trace.Listeners.Add(m_dtlTracing);
				Trace.AutoFlush = true;
			}
		}

		/// <summary>
		/// Forces a garbage collection.
		/// </summary>
		/// <param name="iGeneration">oldest generation collected</param>
		/// <param name="bWaitForFinalizers">wait for the finalizers and collect what they freed</param>
		/// <param name="bCompactLargeObjectHeap">also compact the large object heap</param>
		/// <param name="bTrace">trace the memory in use before and after</param>
		public static void GCCollect(int iGeneration, bool bWaitForFinalizers, bool bCompactLargeObjectHeap, bool bTrace)
		{
			long lBefore = bTrace ? GC.GetTotalMemory(false) : 0;
			if (bCompactLargeObjectHeap)
				GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
			GC.Collect(iGeneration, GCCollectionMode.Forced);
			if (bWaitForFinalizers)
			{
				GC.WaitForPendingFinalizers();
				GC.Collect(iGeneration, GCCollectionMode.Forced);
			}
			if (bTrace)
				Trace.WriteLine("GCCollect: " + lBefore + " -> " + GC.GetTotalMemory(false) + " bytes");
		}

		#endregion Static helpers
	}
}

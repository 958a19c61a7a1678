using System;
using System.Diagnostics;
using System.Threading;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.ServiceBase
{
	/// <summary>
	/// Base of the Dorneno services: on start it sets up tracing, builds the App from
	/// DornenoAdmin.ini and the section named by env=&lt;section&gt; on the command line, and calls
	/// Process(App) at once and then every WorkInterval seconds until the service stops.
	/// </summary>
	public abstract class BaseD5Service : System.ServiceProcess.ServiceBase
	{
		private static bool m_bTracingEnabled = false;
		private string[] m_sCommandLineArguments = new string[0];
		private App m_App = null;
		private Thread m_thWork = null;
		private ManualResetEvent m_evStop = new ManualResetEvent(false);

		protected BaseD5Service()
		{
			this.ServiceName = ShortServiceName;
		}

		/// <summary>
		/// True when the service traces to a file (the key TRACE of its ini section names a folder).
		/// </summary>
		public static bool TracingEnabled
		{
			get { return m_bTracingEnabled; }
			set { m_bTracingEnabled = value; }
		}

		/// <summary>
		/// The arguments of Main; read together with the start arguments.
		/// </summary>
		public string[] CommandLineArguments
		{
			get { return m_sCommandLineArguments; }
			set { m_sCommandLineArguments = value ?? new string[0]; }
		}

		/// <summary>
		/// The App that the service built on start.
		/// </summary>
		protected App DornenoApp
		{
			get { return m_App; }
		}

		protected abstract string LongServiceName { get; }
		protected abstract string ShortServiceName { get; }

		/// <summary>
		/// Seconds between two calls of Process.
		/// </summary>
		protected abstract int WorkInterval { get; }

		/// <summary>
		/// The work of one interval.
		/// </summary>
		protected abstract void Process(App app);

		protected override void OnStart(string[] args)
		{
			string[] sAll = new string[m_sCommandLineArguments.Length + (args ?? new string[0]).Length];
			m_sCommandLineArguments.CopyTo(sAll, 0);
			if (args != null)
				args.CopyTo(sAll, m_sCommandLineArguments.Length);

			string sSection = App.GetSectionFromCommandLine(sAll);
			string sName = ShortServiceName;
			string sTraceLocation = DornenoTraceListener.GetTraceLocation(ref sSection, ref sName);
			if (sTraceLocation.Length > 0)
			{
				App.ConfigureTracing(sName, sTraceLocation, DornenoGlobal.RunningAsConsoleApp());
				TracingEnabled = true;
			}
			Trace.WriteLine(LongServiceName + " starting, section " + sSection);

			m_App = new App(App.GetDornenoAdminIniPath(), sSection);
			m_App.AppId = ShortServiceName;
			m_evStop.Reset();
			m_thWork = new Thread(new ThreadStart(WorkThread));
			m_thWork.IsBackground = true;
			m_thWork.Start();
		}

		protected override void OnStop()
		{
			m_evStop.Set();
			if (m_thWork != null)
				m_thWork.Join(TimeSpan.FromSeconds(30));
			m_thWork = null;
			Trace.WriteLine(LongServiceName + " stopped");
		}

		/// <summary>
		/// Runs the service in a console (no service manager): starts it, and stops it when Enter
		/// is pressed; without a console input it runs until the process ends.
		/// </summary>
		public void OnConsoleStart(string[] args)
		{
			OnStart(args);
			Console.WriteLine(LongServiceName + " running; press Enter to stop.");
			if (Console.ReadLine() == null)
				m_thWork.Join();
			OnStop();
		}

		private void WorkThread()
		{
			do
			{
				try
				{
					if (m_App.DataConn.ValidConnection())
						Process(m_App);
					else
						Trace.WriteLine("No database connection: " + m_App.DataConn.DatabaseConnectionErrorMessage, "ERROR");
				}
				catch (Exception ex)
				{
					Trace.WriteLine(ex);
				}
			}
			while (!m_evStop.WaitOne(TimeSpan.FromSeconds(Math.Max(1, WorkInterval))));
		}
	}
}

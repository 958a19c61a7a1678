/*
 * Runs as a Windows service that keeps a worker process alive: the worker is this same entry
 * executable, started with "/console" and the constructor's arguments. OnStart launches the
 * monitor thread and reads the "env" parameter. The monitor thread restarts the worker whenever it
 * exits. OnStop sets a named event built from PDFCONV_ and that parameter, waits up to 20 seconds
 * for the worker, then kills it. m_bStopping and m_pcWorker are shared by the service and monitor
 * threads.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace EvvaLio
{
	public class EvvaLioStarter : ServiceBase
	{
		/// <summary>
		/// The named event's full name appends the env parameter, so env=prod gives "PdfConv-prod".
		/// </summary>
		public const string PDFCONV_ = "PdfConv-";

		private System.ComponentModel.Container components = null;
		private string[] m_asArgs = null;
		/// <summary>
		/// Set once by OnStop; the monitor loop rechecks it after each bounded wait.
		/// </summary>
		private bool m_bStopping = false;
		private Thread m_thMonitor;
		private Process m_pcWorker = null;
		private string m_sAdminIniSection = String.Empty;

		public EvvaLioStarter(string[] args)
		{
			try
			{
				m_asArgs = args;

				InitializeComponent();
			}
			catch (Exception e)
			{
				EventLog.WriteEntry(AppDomain.CurrentDomain.FriendlyName, e.Message, EventLogEntryType.Error);
			}
		}

		private void InitializeComponent()
		{
			this.ServiceName = "Dorneno Document PDF Convertor Service";
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
				components.Dispose();

			base.Dispose(disposing);
		}

		protected override void OnStart(string[] args)
		{
			m_thMonitor = new Thread(new ThreadStart(MonitorThread));
			m_thMonitor.Start();

			m_sAdminIniSection = App.ExtractParam(args, "env");

			base.OnStart(args);
		}

		protected override void OnStop()
		{
			if (!m_bStopping)
			{
				m_bStopping = true;

				// signal the worker
				var hEvent = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.ManualReset, EvvaLioStarter.PDFCONV_ + m_sAdminIniSection);
				hEvent.Set();

				// abort the monitor thread unless it is running
				if (m_thMonitor != null && m_thMonitor.ThreadState != System.Threading.ThreadState.Running)
					m_thMonitor.Abort();

				// wait up to 20 secs for the worker to exit
				for (int i = 0; i < 20; i++)
				{
					Thread.Sleep(1000);
					// Polls once per second; after 20 polls without exit, control falls through to
					// the kill.
					if (m_pcWorker == null || m_pcWorker.HasExited)
						break;
				}

				// force kill it if needed
				if (m_pcWorker != null && !m_pcWorker.HasExited)
				{
					Trace.WriteLine("Forcefully terminating worker process");
					m_pcWorker.Kill();
					m_pcWorker = null;
				}
			}

			base.OnStop();
		}

		private void MonitorThread()
		{
			// setup the worker process
			string sFileName = Assembly.GetEntryAssembly().Location;
			string sArguments = "/console";
			// Each argument is quoted, so args {a, "b c"} give: /console "a" "b c".
			if (m_asArgs != null && m_asArgs.Length > 0)
				sArguments += " \"" + string.Join("\" \"", m_asArgs) + "\"";

			var pcSI = new ProcessStartInfo(sFileName, sArguments);
			pcSI.UseShellExecute = false;

			// wait until Stop is called
			while (!m_bStopping)
			{
				// restart the worker if needed
				if (m_pcWorker == null || m_pcWorker.HasExited)
				{
					if (m_pcWorker != null)
						Trace.WriteLine(string.Format("Restarting {0} {1}", sFileName, sArguments));

					m_pcWorker = new Process();
					m_pcWorker.StartInfo = pcSI;

					DornenoGlobal.InitCaptureProcessOutput(m_pcWorker);

					if (!m_pcWorker.Start())
					{
						Trace.WriteLine(string.Format("Failed to start {0} {1}", sFileName, sArguments));
						// The monitor thread ends here, so no further restarts happen.
						return;
					}

					DornenoGlobal.BeginCaptureProcessOutput(m_pcWorker);
				}

				// The 5-second bound lets the loop notice m_bStopping while the worker is still
				// running.
				if (m_pcWorker != null)
					m_pcWorker.WaitForExit(5000);
			}
		}
	}
}

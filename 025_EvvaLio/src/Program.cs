using System;
using System.Diagnostics;
using System.Threading;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace EvvaLio
{
	internal static class Program
	{
		/// <summary>
		/// As a service (mono-service / Windows service): EvvaLioStarter, which keeps the worker
		/// (this program with /console) running. With /console: the worker itself.
		/// </summary>
		private static int Main(string[] args)
		{
			Trace.AutoFlush = true;
			Trace.Listeners.Add(new ConsoleTraceListener());

			if (DornenoGlobal.RunningAsConsoleApp())
				return RunWorker(args);

			// the starter also writes the worker's output it captures to the file that the key
			// TRACE of DornenoAdmin.ini names (when it names one)
			App.ConfigureTracing();
			System.ServiceProcess.ServiceBase.Run(new EvvaLioStarter(args));
			return 0;
		}

		/// <summary>
		/// The worker: publishes EvvaLioCall on 127.0.0.1 and converts what it is asked for until
		/// the stop event "PdfConv-&lt;env&gt;" is set (on Mono that event does not reach other
		/// processes, so the starter ends a worker by killing it). A worker that cannot start
		/// waits 5 s before it ends, so that the starter does not restart it at once.
		/// </summary>
		private static int RunWorker(string[] args)
		{
			string sEnv = App.ExtractParam(args, "env");
			// the worker raises no item events, so it needs none of the plug-ins named in the settings
			App.InitializationFlags = App.InitFlags.SuppressPlugins;
			App app = new App(App.GetDornenoAdminIniPath(), App.GetSectionFromCommandLine(args));
			app.AppId = "EvvaLio";
			if (app.DataConn.DatabaseConnectionError)
			{
				Trace.WriteLine("EvvaLio worker not started: " + app.DataConn.DatabaseConnectionErrorMessage, "ERROR");
				Thread.Sleep(5000);
				return 1;
			}

			using (EventWaitHandle ewhStop = new EventWaitHandle(false, EventResetMode.ManualReset, EvvaLioStarter.PDFCONV_ + sEnv))
			using (EvvaLioWorker worker = new EvvaLioWorker(app))
			{
				int iPort = app.Config.PdfConvertorServiceTcpChannel;
				try
				{
					worker.Start();
					worker.Listen(iPort);
				}
				catch (Exception ex)
				{
					Trace.WriteLine("EvvaLio worker not started on 127.0.0.1:" + iPort + ": " + ex.Message, "ERROR");
					Thread.Sleep(5000);
					return 1;
				}
				Trace.WriteLine("EvvaLio worker listening on tcp://127.0.0.1:" + iPort + "/" + DornenoGlobal.PDFCONVERTOR_URI);
				ewhStop.WaitOne();
				Trace.WriteLine("EvvaLio worker stopping");
			}
			return 0;
		}
	}
}

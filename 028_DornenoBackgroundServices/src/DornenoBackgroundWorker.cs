/*
 * Runs one continuous background process, chosen by the GUID in the first argument, and blocks
 * until it returns. It then writes the final status and exits with code 0, while any exception
 * exits with code 1. While the process runs, two timers write its status to the database every
 * minute and trace memory use every ten minutes. Two paths can call OnServiceStop on the running
 * process: a thread reading standard input, and a console control handler. These paths share the
 * static starter and lock it with TimedLock. With no arguments, nothing starts and Main simply
 * returns.
 */
using System;
using System.Threading;
using Dorneno.BackgroundServices.ContinuousBackgroundServices;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using System.Diagnostics;
using Dorneno.ADFS;
using Dorneno.DornenoDoc.Apm;
using System.Timers;


namespace Dorneno.BackgroundServices
{
	class DornenoBackgroundWorker
	{
		static DornenoContinuousBackgroundProcessStarter m_dcbps;
		/// <summary>
		/// Held in a static field so the delegate given to native code stays referenced while it is
		/// registered.
		/// </summary>
		static ConsoleCtrlHandler.HandlerRoutine m_CtrlHandler;

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main(string[] args)
		{
			try 
			{
				AdfsConfig.UseRegistry = false;
				Agent.InitAgentForStandaloneApplication();
				App.ConfigureTracing();

				if(args.Length >= 1)
				{
					string strGuid = args[0];

					m_dcbps = new DornenoContinuousBackgroundProcessStarter();

					System.Timers.Timer tmrProgress = new System.Timers.Timer();
					tmrProgress.Elapsed += new ElapsedEventHandler(tmrWriteProgress_Elapsed);
					tmrProgress.Interval = 60000; // = 60 sec
					tmrProgress.Enabled = true;		
			
					System.Timers.Timer tmrMemoryStatus = new System.Timers.Timer();
					tmrMemoryStatus.Elapsed += new ElapsedEventHandler(tmrWriteMemory_Status);
					tmrMemoryStatus.Interval =  600000; // = 10 min
					tmrMemoryStatus.Enabled = true;
					
					// This is a foreground thread that may still block on ReadLine, but
					// Environment.Exit below ends the process anyway.
					Thread oWaitForkillMessage = new Thread(new ThreadStart(WaitForKillMessage));
					oWaitForkillMessage.Start();

					m_CtrlHandler = new ConsoleCtrlHandler.HandlerRoutine(CtrlHandler);
					try
					{
						ConsoleCtrlHandler.SetConsoleCtrlHandler(m_CtrlHandler, true);
					}
					catch(Exception ex)
					{
						// Without kernel32 (Mono on Linux) only "kill" on standard input stops the process.
						Trace.WriteLine(ex);
					}

					// Blocks the main thread; the timers, reader thread and control handler act
					// concurrently during this call.
					m_dcbps.RunBackgroundProcessFromGuid(strGuid);
				
					tmrProgress.Dispose();
					tmrMemoryStatus.Dispose();
					
					// The property can be null if no process was started, so the final status
					// write is skipped then.
					if(m_dcbps.StartedBackgroundProcess != null)
					{
						m_dcbps.StartedBackgroundProcess.WriteStatusToDb();
					}

					Agent.Flush();
					Environment.Exit(0);
				}
			}
			catch(Exception ex)
			{
				Trace.WriteLine(ex);
				Agent.Flush();
				Environment.Exit(1);
			}
		}

		private static void WaitForKillMessage()
		{
			while(true)
			{
				// ReadLine returns null at end of input, which is treated like an empty line: the
				// loop sleeps one second and reads again.
				string line = Console.ReadLine();
			
				if(!string.IsNullOrEmpty(line))
				{
					// The whole line must equal the word, ignoring case: "KILL" matches, but "
					// kill" with a leading space does not.
					if(string.Compare(line, "kill", true) == 0)
					{
						Trace.WriteLine("Kill received. Stopping...");
						if(m_dcbps != null)
						{
							using(TimedLock.Lock(m_dcbps))
							{
								if(m_dcbps.StartedBackgroundProcess != null)
								{
									m_dcbps.StartedBackgroundProcess.OnServiceStop();
								}
								Trace.WriteLine("Stopped");
							}
							break;
						}
					}
				}
				Thread.Sleep(1000);
			}
		}

		private static void tmrWriteProgress_Elapsed(object sender, ElapsedEventArgs e)
		{
			if(m_dcbps != null && m_dcbps.StartedBackgroundProcess != null)
			{
				using(TimedLock.Lock(m_dcbps))
				{
					m_dcbps.StartedBackgroundProcess.WriteStatusToDb();
				}
			}
		}
		private static void tmrWriteMemory_Status(object sender, ElapsedEventArgs e)
		{
			Process proc = Process.GetCurrentProcess();

			// Process caches its counters, so Refresh is needed for current values on each tick.
			proc.Refresh();
			long PrivateMemorySize = proc.PrivateMemorySize64;
			long PhysicalMemory = proc.WorkingSet64;
			long PagedMemory = proc.PagedMemorySize64;
			long NonPagedSystemMemorySize = proc.NonpagedSystemMemorySize64;			
			// Passing false reads the heap size without forcing a collection.
			long totalMemory = GC.GetTotalMemory(false);			

			Trace.WriteLine("Continuous background process memory usage : "
				+ "Name=" + m_dcbps.StartedBackgroundProcess.GetName() + ", "
				+ string.Format("[{0:HH:mm:ss}] ", DateTime.Now)
				+ string.Format("WorkingSet={0}MB, ", (PhysicalMemory / 1024 / 1024))
				+ string.Format("Private={0}MB, ", (PrivateMemorySize / 1024 / 1024))
				+ string.Format("GCHeap={0}MB, ", totalMemory / 1024 / 1024)
				+ string.Format("NonPaged={0}MB, ", (NonPagedSystemMemorySize / 1024 / 1024))
				+ string.Format("Paged={0}MB, ", (PagedMemory / 1024 / 1024))				
				+ string.Format("Threads={0}", proc.Threads.Count));
		}

		/// <summary>
		/// Returning true marks every event as handled, so Ctrl+C and Ctrl+Break are swallowed
		/// without stopping the process.
		/// </summary>
		static bool CtrlHandler(ConsoleCtrlHandler.CtrlTypes CtrlType)
		{
			if(CtrlType == ConsoleCtrlHandler.CtrlTypes.CTRL_CLOSE_EVENT ||
				CtrlType == ConsoleCtrlHandler.CtrlTypes.CTRL_LOGOFF_EVENT ||
				CtrlType == ConsoleCtrlHandler.CtrlTypes.CTRL_SHUTDOWN_EVENT)
			{
				using(TimedLock.Lock(m_CtrlHandler))
				{
					// Unregistering first means later control events reach the default handler
					// instead of calling OnServiceStop again.
					ConsoleCtrlHandler.SetConsoleCtrlHandler(m_CtrlHandler, false);
				}
				using(TimedLock.Lock(m_dcbps))
				{
					if(m_dcbps.StartedBackgroundProcess != null)
						m_dcbps.StartedBackgroundProcess.OnServiceStop();
				}
			}

			return true;
		}
	}
}

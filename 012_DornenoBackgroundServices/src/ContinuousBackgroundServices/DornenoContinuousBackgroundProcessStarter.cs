using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Runtime.Serialization;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.BackgroundServices.ContinuousBackgroundServices
{
	/// <summary>
	/// Runs one stored background process (a row of BACKGROUNDPROCESS) by its id: the process
	/// class of this assembly whose GetName() is PROCESS_NAME is created (also an internal one)
	/// and handed PARAMETERS and PROCESS_USER. A one-off process: BuildStatusURL() and Work()
	/// once. A continuous one: Initialize(), then Work() every Interval minutes until
	/// OnServiceStop(). The status is written to the row before and after each run.
	/// </summary>
	public class DornenoContinuousBackgroundProcessStarter
	{
		private static Dictionary<string, Type> s_dicProcessTypes = null;

		public DornenoContinuousBackgroundProcessStarter()
		{
		}

		/// <summary>
		/// The process that RunBackgroundProcessFromGuid created; null before, or when there was
		/// no such row or process.
		/// </summary>
		public DornenoBackgroundProcess StartedBackgroundProcess { get; private set; }

		/// <summary>
		/// Runs the process; returns when a one-off process is done or a continuous one stopped.
		/// </summary>
		public void RunBackgroundProcessFromGuid(string sProcessID)
		{
			App app = new App(App.GetDornenoAdminIniPath(), App.GetSectionFromCommandLine(null));
			app.AppId = "DornenoBackgroundWorker";
			DataTable dt = app.DataConn.SqlParamQuery("SELECT PROCESS_NAME, PARAMETERS, PROCESS_USER, OPERATION_ID FROM BACKGROUNDPROCESS WHERE PROCESS_ID = @p0", sProcessID ?? "");
			if (dt.Rows.Count == 0)
			{
				Trace.WriteLine("No background process with id " + sProcessID, "ERROR");
				return;
			}
			DataRow dr = dt.Rows[0];
			string sName = DornenoGlobal.ConvertNullAndTrim(dr["PROCESS_NAME"]);
			Type t = FindProcessType(sName);
			if (t == null)
			{
				Trace.WriteLine("No background process class named " + sName, "ERROR");
				app.DataConn.SqlParamExec("UPDATE BACKGROUNDPROCESS SET PROCESS_STATUS = 'UNKNOWN', LAST_UPDATE = @p1 WHERE PROCESS_ID = @p0", sProcessID, DateTime.Now);
				return;
			}

			DornenoBackgroundProcess process = (DornenoBackgroundProcess)Activator.CreateInstance(t, true);
			process.Prepare(app, sProcessID, dr["PARAMETERS"] as string, DornenoGlobal.ConvertNullAndTrim(dr["PROCESS_USER"]), DornenoGlobal.ConvertNullAndTrim(dr["OPERATION_ID"]));
			StartedBackgroundProcess = process;
			Trace.WriteLine("Starting background process " + sName + " " + sProcessID);
			bool bFailed = false;
			try
			{
				process.SetStartTime();
				if (process is DornenoContinuousBackgroundProcess)
					RunContinuous((DornenoContinuousBackgroundProcess)process);
				else
				{
					process.BuildStatusURL();
					if (OperationIsRunning(app, process))
					{
						process.StatusText = "OPERATION_ALREADY_RUNNING";
						process.Done = true;
					}
					else
					{
						process.WriteStatusToDb();
						process.Work();
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
				bFailed = true;
			}
			process.SetEnded(bFailed);
			process.WriteStatusToDb();
			Trace.WriteLine("Background process " + sName + " " + sProcessID + " ended: " + process.ProcessStatus);
		}

		/// <summary>
		/// True when the process identifies itself by its OperationID and another running
		/// process (status written in the last two minutes) has the same one.
		/// </summary>
		private static bool OperationIsRunning(App app, DornenoBackgroundProcess process)
		{
			if (!process.UseOperationIDAsProcessID || string.IsNullOrEmpty(process.OperationID))
				return false;
			return app.DataConn.SqlParamQuery("SELECT 1 FROM BACKGROUNDPROCESS WHERE OPERATION_ID = @p0 AND PROCESS_ID <> @p1 AND PROCESS_STATUS = 'RUNNING' AND LAST_UPDATE > @p2",
				process.OperationID, process.ProcessID, DateTime.Now.AddMinutes(-2)).Rows.Count > 0;
		}

		private static void RunContinuous(DornenoContinuousBackgroundProcess process)
		{
			if (process.App == null)
				process.SetApp(process.CreateDornenoApp(process.GetName()));
			if (process.User.Length > 0)
				process.App.User.LoadUserData(process.User);
			process.Initialize();
			if (!process.CanAddService)
			{
				process.StatusText = "NOT_ENABLED";
				process.Done = true;
				Trace.WriteLine(process.DisplayName + " is not enabled.", "WARNING");
				return;
			}
			process.StatusText = process.DisplayName;
			try
			{
				while (!process.ServiceIsStopping)
				{
					process.LastRun = DateTime.Now;
					process.NextRun = process.LastRun.AddMinutes(Math.Max(1, process.Interval));
					try
					{
						process.Work();
					}
					catch (Exception ex)
					{
						Trace.WriteLine(ex);
					}
					SortedDictionary<string, string> data = process.ProcessData;
					if (data != null)
						process.StatusAdditionalInfo = string.Join("|", System.Linq.Enumerable.Select(data, kv => kv.Key + "=" + kv.Value));
					process.StatusMessage = string.Format("Last run {0:yyyy-MM-dd HH:mm:ss}, next run {1:yyyy-MM-dd HH:mm:ss}", process.LastRun, process.NextRun);
					process.WriteStatusToDb();
					if (!process.WaitForNextRun())
						break;
				}
			}
			finally
			{
				process.Dispose();
			}
		}

		/// <summary>
		/// The process class of this assembly with that name (GetName() is asked of an
		/// uninitialised object, so no constructor runs); null when there is none.
		/// </summary>
		internal static Type FindProcessType(string sName)
		{
			lock (typeof(DornenoContinuousBackgroundProcessStarter))
			{
				if (s_dicProcessTypes == null)
				{
					Dictionary<string, Type> dic = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
					foreach (Type t in typeof(DornenoBackgroundProcess).Assembly.GetTypes())
					{
						if (t.IsAbstract || !t.IsSubclassOf(typeof(DornenoBackgroundProcess)))
							continue;
						try
						{
							dic[((DornenoBackgroundProcess)FormatterServices.GetUninitializedObject(t)).GetName()] = t;
						}
						catch (Exception ex)
						{
							Trace.WriteLine("Background process " + t.FullName + ": " + ex.Message, "WARNING");
						}
					}
					s_dicProcessTypes = dic;
				}
			}
			Type type;
			return s_dicProcessTypes.TryGetValue(sName ?? "", out type) ? type : null;
		}
	}
}

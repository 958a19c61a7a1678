using System;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Text;
using System.Threading;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Trace listener that writes trace output to daily log files
	/// </summary>
	public class DornenoTraceListener : TraceListener
	{
		/// <summary>
		/// The log directory is created up front. If creation fails, the error is ignored and the
		/// writes later fail instead.
		/// </summary>
		public DornenoTraceListener(string sServiceName, string sPath)
		{
			this.TraceFileBaseName = "DORNENO-" + sServiceName;
			this.TraceFilePath = sPath;

			// Create the directory if not exist
			if (!System.IO.Directory.Exists(sPath))
			{
				try
				{
					System.IO.Directory.CreateDirectory(sPath);
				}
				catch
				{}
			}
		}

		#region Private update
		private const int TRACE_DEPTH = 3;

		#endregion Private update

		#region API update

		private static System.Collections.ArrayList m_iIsolatedThreads;
		public string TraceFileBaseName = "";
		public string TraceFilePath = "";
		public bool LogExceptions = true;
		public bool LogExceptionStackTrace = true;
		public bool WriteConsoleOut = false;
		#endregion API updates

		#region Trace update

        /// <summary>
        /// Open a file and write the message in the file
        /// </summary>
        /// <param name="sServiceName">service name</param>
        /// <param name="sPath">directory (not the file)</param>
        /// <param name="sMessage">message</param>
		internal static void WriteToTraceListenerFile(string sServiceName, string sPath, string sMessage)
		{
			// Create the directory if not exist
			if (!System.IO.Directory.Exists(sPath))
			{
				try
				{
					System.IO.Directory.CreateDirectory(sPath);
				}
				catch {}
			}

			string sTracePath = System.IO.Path.Combine(sPath, "DORNENO-" + sServiceName + "-" + DateTime.Now.ToString("yyyyMMdd") + ".txt");

			// Unlike the instance listener, this static writer prefixes the service name and
			// leaves the category and caller columns empty.
			string sTraceMessage = DateTime.Now.ToString("yyyyMMddHHmmss") + "\t\t" + sMessage;

            try
            {
                using (System.IO.StreamWriter sw = new StreamWriter(sTracePath, true))
                {
                    sw.WriteLine(sTraceMessage);
                    sw.Close();
                }
            }
            catch (Exception e)
            {
                // A failed write goes back through Trace. If this listener is attached, that may
                // call WriteLog.
                Trace.Write(e);
            }
        }

		public override void Write(string message)
		{
			this.WriteLog(message, "");			
		}

		public override void Write(string message, string category)
		{
			this.WriteLog(message, category);
		}

		public override void WriteLine(string message)
		{
			this.Write(message);
		}

		public override void WriteLine(string message, string category)
		{
			this.Write(message, category);
		}

		private void WriteLog(string message,string category)
		{
			// Prevent looping the same statement in the trace file
			if (string.Compare(m_sLastMessage, message) != 0)
			{
				// if isolation of threads is applied
				if (m_iIsolatedThreads != null)
				{
					try
					{
						// and we are not in the requested thread
						if (m_iIsolatedThreads.IndexOf(Thread.CurrentThread.GetHashCode()) < 0)
						{
							// skip trace listening
							return;
						}
					}
					catch {}
				}

				m_sLastMessage = message;
				string sTracePath = this.TraceFileBaseName + "-" + DateTime.Now.ToString("yyyyMMdd") + ".txt";
	
				System.IO.StringWriter sMessage = new System.IO.StringWriter();
				string sTmp = DateTime.Now.ToString("yyyyMMddHHmmss") + "\t" + category + "\t";
				sMessage.Write(sTmp);
				if (this.WriteConsoleOut)
					Console.Write(sTmp);
	
        	
				try
				{
					// Looks three frames up to name the caller of Trace.WriteLine, past the
					// listener's own Write and WriteLine frames. If the call depth is different,
					// the name shown is a different frame.
					StackFrame sf = new StackFrame(TRACE_DEPTH, true); // 3-layer trace
					sTmp = sf.GetMethod().DeclaringType.Namespace + "." + sf.GetMethod().DeclaringType.Name + "." + sf.GetMethod().Name + "\t\t";
				}
				catch
				{
					sTmp = "\t\t\t";
				}
        
				sMessage.Write(sTmp);
				if (this.WriteConsoleOut)
					Console.Write(sTmp);
        	
				// Continuation lines are indented two tabs so they line up under the message
				// column. Each indent level then adds one more tab to every line.
				message = message.Replace("\r\n","\r\n\t\t");
				for (int i = 0; i < this.IndentLevel; i++)
				{
					message = "\t" + message;
					message = message.Replace("\r\n","\r\n\t");
				}
				sMessage.Write(message + "\r\n");
				if (this.WriteConsoleOut)
					Console.Write(message + "\r\n");
        	
				// The log file is written in code page 1252, so characters outside it are
				// replaced.
				byte[] bytes = System.Text.Encoding.GetEncoding(1252).GetBytes(sMessage.ToString());
        
				// Tries up to six times, 10 ms apart, when another writer holds the file, and then
				// drops the message.
				for(int i = 0; ; i++)
				{
					try
					{
						// FileShare.Write lets other processes append to the same daily file at
						// the same time.
						System.IO.FileStream fs = new System.IO.FileStream(System.IO.Path.Combine(this.TraceFilePath, sTracePath), System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.Write);
						fs.Write(bytes, 0, bytes.Length);
						fs.Close();
						break;
					}
					catch
					{
						if (i >= 5)
							break;
						System.Threading.Thread.Sleep(10);
					}
				}
				sMessage.Close();
			}
		}
	
		public override void WriteLine(object o)
		{
			this.Write(o);
		}

		public override void WriteLine(object o, string category)
		{
			this.Write(o, category);
		}

		public override void Write(object o)
		{
			this.Write(o, "");
		}

		/// <summary>
		/// Exceptions are logged as their message, plus the stack trace if enabled, or not at all
		/// when LogExceptions is false. A null object other than an exception throws here.
		/// </summary>
		public override void Write(object o, string category)
		{
			if (o is Exception)
			{
				if (this.LogExceptions)
				{
					Exception exc = (Exception)o;
					if (this.LogExceptionStackTrace)
						this.Write(exc.Message + "\r\n" + exc.StackTrace, category);
					else
						this.Write(exc.Message, category);
				}
			}
			else
			{
				this.Write(o.ToString(), category);
			}
		}	
	
		public override void Close() {}

		public override void Fail(string message)
		{
		}

		public override void Fail(string message, string detailMessage)
		{
		}

		public override void Flush() {}


		#endregion Trace update

		public override string Name
		{
			get
			{
				return base.Name;
			}
			set
			{
				base.Name = value;
			}
		}

		/// <summary>
		/// Only follow trace statements from this thread
		/// </summary>
		/// <param name="iThreadHashCode"></param>
		public void IsolateThread(int iThreadHashCode)
		{	
			if (m_iIsolatedThreads == null)
				m_iIsolatedThreads = new ArrayList();
			
			m_iIsolatedThreads.Add(iThreadHashCode);
		}

		private static string m_sLastMessage = "";

		/// <summary>
		/// Trace folder of an environment (a section of DornenoAdmin.ini): its key TRACE, "" when
		/// it names none. An empty environment becomes the default section; another section is
		/// added to the default name, so each environment has its own log files.
		/// </summary>
		public static string GetTraceLocation(ref string sEnvironment, ref string sDefaultName)
		{
			if (string.IsNullOrEmpty(sEnvironment))
				sEnvironment = Dorneno.DornenoApp.App.DEFAULT_SECTION;
			else if (string.Compare(sEnvironment, Dorneno.DornenoApp.App.DEFAULT_SECTION, true) != 0)
				sDefaultName = sDefaultName + "-" + sEnvironment;
			return new IniFile(Dorneno.DornenoApp.App.GetDornenoAdminIniPath(), null).IniReadValue(sEnvironment, "TRACE");
		}
	}
}

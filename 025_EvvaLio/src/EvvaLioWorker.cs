using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using DFPPDF;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;

namespace EvvaLio
{
	/// <summary>
	/// The work of the /console worker: publishes EvvaLioCall over .NET Remoting on 127.0.0.1,
	/// queues the requests that reach it through EvvaLioCall.onCallReceived and converts them one
	/// by one with DornenoFilePrinter (LibreOffice headless). The PDF of a file item goes beside
	/// its file (same name, extension .pdf) and field BOL8 of the item is set, which is where
	/// and what OGaltaNiaBlob.GetPdfStream looks for. GetConversionStatus answers from the
	/// requests this worker has had: Queued, Converting, Converted or "Error: …" ("" for none).
	/// </summary>
	public class EvvaLioWorker : IDisposable
	{
		public const string QUEUED = "Queued";
		public const string CONVERTING = "Converting";
		public const string CONVERTED = "Converted";
		public const string ERROR = "Error: ";

		private readonly App m_App;
		private readonly DornenoFilePrinter m_Printer;
		private readonly BlockingCollection<string[]> m_Queue = new BlockingCollection<string[]>();
		private readonly ConcurrentDictionary<string, string> m_Status = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private PDFEventType m_LastEvent;
		private Thread m_Thread;
		private TcpChannel m_Channel;

		public EvvaLioWorker(App app)
		{
			m_App = app;
			m_Printer = new DornenoFilePrinter(null, null, app.Config.TempPath);
			m_Printer.OnPrinterEvent += (eType, eArgs) => m_LastEvent = eType;
		}

		/// <summary>
		/// Takes the calls of EvvaLioCall (made in this process, or over Listen's channel).
		/// </summary>
		public void Start()
		{
			EvvaLioCall.onCallReceived += OnCallReceived;
			EvvaLioCall.onGetStatusCallReceived += OnGetStatusCallReceived;
			m_Thread = new Thread(ConvertQueued) { IsBackground = true, Name = "EvvaLio converter" };
			m_Thread.Start();
		}

		/// <summary>
		/// Publishes EvvaLioCall over .NET Remoting on 127.0.0.1:iPort.
		/// </summary>
		public void Listen(int iPort)
		{
			Hashtable props = new Hashtable();
			props["name"] = "EvvaLio";
			props["port"] = iPort;
			props["bindTo"] = "127.0.0.1";
			m_Channel = new TcpChannel(props, null, null);
			ChannelServices.RegisterChannel(m_Channel, false);
			RemotingConfiguration.RegisterWellKnownServiceType(typeof(EvvaLioCall), DornenoGlobal.PDFCONVERTOR_URI, WellKnownObjectMode.SingleCall);
		}

		public void Dispose()
		{
			EvvaLioCall.onCallReceived -= OnCallReceived;
			EvvaLioCall.onGetStatusCallReceived -= OnGetStatusCallReceived;
			if (m_Channel != null)
			{
				ChannelServices.UnregisterChannel(m_Channel);
				m_Channel = null;
			}
			m_Queue.CompleteAdding();
			if (m_Thread != null)
				m_Thread.Join(1000);
		}

		private void OnCallReceived(string sSourceKey, string sTargetFileDesc, string sUserName, bool bSignPdf, bool bCreateNewCopy, bool bScanPdf)
		{
			// signing and scanning are done by other services; this one converts
			Trace.WriteLine("PDF of " + sSourceKey + " asked for by " + sUserName);
			m_Status[sSourceKey ?? string.Empty] = QUEUED;
			// a flag left from an earlier PDF must not pass for this one: the caller polls BOL8
			// as soon as this call returns
			m_App.Item.SetPdfConverted(sSourceKey, false);
			m_Queue.Add(new string[] { sSourceKey ?? string.Empty, sTargetFileDesc ?? string.Empty });
		}

		private string OnGetStatusCallReceived(string sBlobKey)
		{
			string sStatus;
			return m_Status.TryGetValue(sBlobKey ?? string.Empty, out sStatus) ? sStatus : string.Empty;
		}

		private void ConvertQueued()
		{
			foreach (string[] asRequest in m_Queue.GetConsumingEnumerable())
			{
				m_Status[asRequest[0]] = CONVERTING;
				string sStatus;
				try
				{
					sStatus = Convert(asRequest[0], asRequest[1]);
				}
				catch (Exception ex)
				{
					sStatus = ERROR + ex.Message;
				}
				m_Status[asRequest[0]] = sStatus;
				Trace.WriteLine("PDF of " + asRequest[0] + ": " + sStatus);
			}
		}

		/// <summary>
		/// Converts the file of the file item to sTargetFile (beside the file when ""), sets BOL8;
		/// the status.
		/// </summary>
		private string Convert(string sItemKey, string sTargetFile)
		{
			OGaltaNiaBlob blob = GaltaNia.GetIGaltaNiaFromKey(sItemKey, m_App) as OGaltaNiaBlob;
			if (blob == null || blob.ItemDataRow == null)
				return ERROR + "no file item " + sItemKey;
			string sSource = blob.LocalPath;
			if (!File.Exists(sSource))
				return ERROR + "file not found: " + sSource;
			string sTarget = (sTargetFile.Length > 0) ? sTargetFile : Path.ChangeExtension(sSource, ".pdf");
			if (string.Compare(Path.GetFullPath(sTarget), Path.GetFullPath(sSource), true) == 0)
				return ERROR + "the file is a PDF already: " + sSource;
			if (!m_Printer.SaveAsPDF(sSource, sTarget))
				return ERROR + (m_LastEvent == PDFEventType.EmptyFileDeleted ? "the file is empty: " : "conversion failed: ") + sSource;
			if (!m_App.Item.SetPdfConverted(sItemKey, true))
				return ERROR + "BOL8 not set on " + sItemKey;
			return CONVERTED;
		}
	}
}

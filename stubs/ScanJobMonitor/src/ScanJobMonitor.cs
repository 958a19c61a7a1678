// A plain stand-in for the scan job monitor, which drives the scanners: here the scanners are
// folders. One Work() pass looks in every watched folder for scan files (.pdf, .tif, .tiff, .jpg,
// .png) that have no batch description yet, writes the description <file>.dsi (an ini file:
// [INFO] File, Source, User, ProcessQROutput, Created) and raises OnScanBatchComplete with it.
// A file that already has its .dsi is not new and is left alone.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;

namespace Dorneno.Scanning
{
	/// <summary>
	/// The watcher a batch came from.
	/// </summary>
	public class BarcodeConfig
	{
		public BarcodeConfig(string sInputPath, string sSource, string sUserDir)
		{
			InputPath = sInputPath;
			Source = sSource;
			UserDir = sUserDir;
		}

		public string InputPath { get; }
		/// <summary>
		/// The fax name, or SCANSOURCE.
		/// </summary>
		public string Source { get; }
		public string UserDir { get; }
	}

	public class ScanJobMonitor : IDisposable
	{
		public delegate void ScanBatchComplete(string sDsiFilePath, BarcodeConfig oBarcodeWatcherConfig);

		private static readonly string[] SCAN_EXTENSIONS = { ".pdf", ".tif", ".tiff", ".jpg", ".jpeg", ".png" };
		private readonly List<BarcodeConfig> m_lstFaxWatchers = new List<BarcodeConfig>();
		private readonly List<string> m_lstRootWatchers = new List<string>();

		/// <param name="bOnDemand">the monitor is run pass by pass (no timer of its own)</param>
		public ScanJobMonitor(bool bOnDemand)
		{
			OnDemandScanProcessing = bOnDemand;
			Configuration = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		}

		public event ScanBatchComplete OnScanBatchComplete;

		public bool OnDemandScanProcessing { get; set; }
		public bool RunningInContainer { get; set; }

		/// <summary>
		/// Settings of the monitor; Add throws for a key that is there already.
		/// </summary>
		public Dictionary<string, string> Configuration { get; }

		/// <summary>
		/// Batches found and time spent by the passes (PerfStats writes them).
		/// </summary>
		public int BatchCount { get; private set; }
		public TimeSpan WorkTime { get; private set; }

		private string Setting(string sKey)
		{
			return Configuration.TryGetValue(sKey, out string s) ? s ?? "" : "";
		}

		public bool CollectPerfStats
		{
			get { return Setting("PerformanceStatsCollection") == "1"; }
		}

		/// <summary>
		/// Removes the half-written descriptions (*.dsi.tmp) an interrupted pass left in the scan source.
		/// </summary>
		public void RemoveTempFiles()
		{
			string sRoot = Setting("ScanSource").Replace("%USER%", "");
			if (sRoot.Length == 0 || !Directory.Exists(sRoot))
				return;
			foreach (string sFile in Directory.GetFiles(sRoot, "*.dsi.tmp", SearchOption.AllDirectories))
			{
				try { File.Delete(sFile); }
				catch (Exception e) { Trace.WriteLine("RemoveTempFiles " + sFile + ": " + e.Message, "WARNING"); }
			}
		}

		/// <summary>
		/// A fax folder: its scans go to the user's scan folder.
		/// </summary>
		public void AddScanWatcher(string sInputPath, string sFaxName, string sScanSourceUser, bool bUnused1, bool bUnused2)
		{
			m_lstFaxWatchers.Add(new BarcodeConfig(sInputPath, sFaxName, sScanSourceUser));
		}

		/// <summary>
		/// The scan source: its files (setting LookForScanFilesInRootDirectory = 1) or those of
		/// each user's subfolder, without the subfolders in ExcludedScansourceSubDirs.
		/// </summary>
		public void AddScanWatcher(string sScanSourceRoot, bool bRoot)
		{
			m_lstRootWatchers.Add(sScanSourceRoot);
		}

		/// <summary>
		/// One pass over all watched folders; the number of new batches.
		/// </summary>
		public int Work()
		{
			Stopwatch sw = Stopwatch.StartNew();
			int iFound = 0;
			foreach (BarcodeConfig fax in m_lstFaxWatchers)
				iFound += ScanFolder(fax.InputPath, fax);
			string[] excluded = Setting("ExcludedScansourceSubDirs").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).Select(s => DornenoFso.TrimPath(s).Replace('\\', '/')).ToArray();
			foreach (string sRoot in m_lstRootWatchers)
			{
				if (!Directory.Exists(sRoot))
					continue;
				if (Setting("LookForScanFilesInRootDirectory") == "1")
					iFound += ScanFolder(sRoot, new BarcodeConfig(sRoot, "SCANSOURCE", ""));
				else
					foreach (string sUserDir in Directory.GetDirectories(sRoot))
					{
						string sName = Path.GetFileName(sUserDir);
						if (!excluded.Any(x => string.Equals(x, sName, StringComparison.OrdinalIgnoreCase)))
							iFound += ScanFolder(sUserDir, new BarcodeConfig(sUserDir, "SCANSOURCE", sName));
					}
			}
			sw.Stop();
			BatchCount += iFound;
			WorkTime += sw.Elapsed;
			Trace.WriteLine("Scan pass: " + iFound + " new batch(es)");
			return iFound;
		}

		private int ScanFolder(string sFolder, BarcodeConfig watcher)
		{
			if (string.IsNullOrEmpty(sFolder) || !Directory.Exists(sFolder))
				return 0;
			int iFound = 0;
			foreach (string sFile in Directory.GetFiles(sFolder).OrderBy(f => f, StringComparer.Ordinal))
			{
				if (!SCAN_EXTENSIONS.Contains(Path.GetExtension(sFile).ToLowerInvariant()) || File.Exists(sFile + ".dsi"))
					continue;
				string sDsi = sFile + ".dsi";
				StringBuilder sb = new StringBuilder("[INFO]\r\n");
				sb.Append("File=").Append(Path.GetFileName(sFile)).Append("\r\n");
				sb.Append("Source=").Append(watcher.Source).Append("\r\n");
				sb.Append("User=").Append(watcher.UserDir).Append("\r\n");
				bool bQR = Setting("DetectQRSplitterPages") == "1" && Setting("DisableBarcodeDetection") != "1";
				sb.Append("ProcessQROutput=").Append(bQR ? "1" : "0").Append("\r\n");
				sb.Append("Created=").Append(DornenoGlobal.TimestampString(DateTime.Now)).Append("\r\n");
				File.WriteAllText(sDsi + ".tmp", sb.ToString());
				File.Move(sDsi + ".tmp", sDsi);
				iFound++;
				try
				{
					OnScanBatchComplete?.Invoke(sDsi, watcher);
				}
				catch (Exception e)
				{
					Trace.WriteLine(e);
				}
			}
			return iFound;
		}

		public void Dispose()
		{
			OnScanBatchComplete = null;
		}
	}

	/// <summary>
	/// Writes the monitor's figures (batches, time) to scanmonitor-perfstats.txt in the
	/// folder of the setting PerformanceStatsDirectory when it is disposed.
	/// </summary>
	public class PerfStats : IDisposable
	{
		private readonly ScanJobMonitor m_Monitor;

		public PerfStats(ScanJobMonitor monitor)
		{
			m_Monitor = monitor;
		}

		public void Dispose()
		{
			try
			{
				if (m_Monitor.Configuration.TryGetValue("PerformanceStatsDirectory", out string sDir) && Directory.Exists(sDir))
					File.AppendAllText(Path.Combine(sDir, "scanmonitor-perfstats.txt"), string.Format("{0:yyyy-MM-dd HH:mm:ss}\t{1} batch(es)\t{2} ms\r\n", DateTime.Now, m_Monitor.BatchCount, (long)m_Monitor.WorkTime.TotalMilliseconds));
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
			}
		}
	}

	public static class ScanConfigExtensions
	{
		/// <summary>
		/// The Config settings the monitor works with (ScanSource, TempPath).
		/// </summary>
		public static void CopySettingsToScanJobMonitor(this Config config, ScanJobMonitor monitor)
		{
			monitor.Configuration.Add("ScanSource", config.ScanSource);
			monitor.Configuration.Add("TempPath", config.TempPath);
		}
	}
}

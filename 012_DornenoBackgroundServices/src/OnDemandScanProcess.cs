/*
 * Runs one on-demand pass of the scan monitor for an App. RefreshScans asks
 * ConfigureScanJobMonitor for a ScanJobMonitor filled from the app's config, together with the
 * barcode file and optional performance stats it needs, then runs the monitor once and disposes
 * all three. While the monitor works, completed scan batches come back through the batch-complete
 * handler, which uses the barcode file kept in m_BarcodeFile. The excluded-directory list passed
 * to the monitor is built from the configured list plus watcher input folders that lie under the
 * scan source root.
 */
using System;
using System.Diagnostics;

using BarcodeBackground = DornenoBarcode.BarcodeFile;

using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.Scanning;

namespace Dorneno.BackgroundServices
{
    public class OnDemandScanProcess : IDisposable
    {
        private DornenoApp.App m_App = null;
        /// <summary>
        /// Holds the barcode file only while RefreshScans runs the monitor; the batch-complete
        /// handler reads it, and RefreshScans clears it afterwards.
        /// </summary>
        public BarcodeBackground m_BarcodeFile = null;
        /// <summary>
        /// Admin configuration section; ConfigureScanJobMonitor passes it on only when it is not
        /// DornenoAdmin.
        /// </summary>
        private string m_sAdminSection = string.Empty;

        public OnDemandScanProcess(App app, string sAdminSection)
        {
            m_App = app;
            m_sAdminSection = sAdminSection;
        }
        // use C# destructor syntax for finalization code.
        ~OnDemandScanProcess()
        {
            // simply call Dispose(false).
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // take yourself off the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only the explicit Dispose path releases the app reference and barcode file; the
        /// finalizer path does nothing, since managed objects may already be finalized by then.
        /// </summary>
        private void Dispose(bool bDisposing)
        {
            if (bDisposing)
            {
               m_App = null;
               if (m_BarcodeFile != null)
               {
                   m_BarcodeFile.Dispose();
                   m_BarcodeFile = null;
               }
            }
        }

        #region Public Methods

        /// <summary>
        /// The monitor's Work is run synchronously here, so m_BarcodeFile must be set before it for
        /// batch callbacks to find it. Cleanup clears m_BarcodeFile only if it still refers to this
        /// run's barcode file, then disposes monitor, barcode file and stats; an exception is
        /// traced and not rethrown.
        /// </summary>
        public void RefreshScans()
        {
            try
            {
                PerfStats perfStats;
                Scanning.ScanJobMonitor scanJobMonitor;
                BarcodeBackground barcodeFile;
                scanJobMonitor = ConfigureScanJobMonitor(out barcodeFile, out perfStats);

                if (scanJobMonitor != null)
                {
                    scanJobMonitor.OnDemandScanProcessing = true;
                    m_BarcodeFile = barcodeFile;
                    scanJobMonitor.Work();
                }
                // Cleanup
                if (scanJobMonitor != null)
                {
                    scanJobMonitor.Dispose();
                }
                scanJobMonitor = null;
                if (m_BarcodeFile == barcodeFile)
                {
                    m_BarcodeFile = null;
                }
                if (barcodeFile != null)
                {
                    barcodeFile.Dispose();
                }
                barcodeFile = null;
                if (perfStats != null)
                {
                    perfStats.Dispose();
                }
                perfStats = null;
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }

        #endregion Public Methods

        #region Private Methods

        /// <summary>
        /// Detect Barcode Separator Filter Pages
        /// </summary>
        private bool DetectQRSplitterPages
        {
            // True only when the BARC license option is enabled and the item store has
            // QRSPLITTERPAGE children under QRSPLITTERPAGES; an exception counts as false.
            get
            {
                try
                {
                    if (m_App.Config.License.LicenseOptionIsEnabled("BARC"))
                    {
                        return m_App.Item.HasChildren("QRSPLITTERPAGES", "QRSPLITTERPAGE");
                    }
                    return false;
                }
                catch (Exception e)
                {
                    Trace.Write(e);
                }
                return false;
            }
        }
        /// <summary>
        /// Copied onto each monitor built by ConfigureScanJobMonitor; RefreshScans sets the
        /// monitor's own flag to true regardless.
        /// </summary>
        internal bool OnDemandScanProcessing { get; set; }

        /// <summary>
        /// Reads ProcessQROutput from the INFO section of the batch's DSI ini file and hands the
        /// file to the barcode file only when the value is exactly "1"; any other value, or an
        /// error, leaves the batch alone.
        /// </summary>
        private void m_ScanJobMonitor_OnScanBatchComplete(string sDsiFilePath, BarcodeConfig oBarcodeWatcherConfig)
        {

            try
            {
                if (string.Compare(new DornenoDoc.IniFile(sDsiFilePath, m_App.Config).IniReadValue("INFO", "ProcessQROutput"), "1") == 0)
                {
                    m_BarcodeFile.ProcessDsiFile(sDsiFilePath, oBarcodeWatcherConfig);
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
        }

        /// <summary>
        /// Returns null, with both out values null, when there is no app or an exception occurs
        /// during setup; perfStats stays null unless the monitor reports CollectPerfStats once its
        /// configuration is filled.
        /// </summary>
        internal Scanning.ScanJobMonitor ConfigureScanJobMonitor(out BarcodeBackground barcodeFile, out PerfStats perfStats)
        {
            Scanning.ScanJobMonitor scanJobMonitor = null;
            barcodeFile = null;
            perfStats = null;
            try
            {
                if (m_App != null)
                {
                    string sScanSourceRoot = m_App.Config.ScanSource.Replace("%USER%", "");
                    scanJobMonitor = new Scanning.ScanJobMonitor(true);
                    scanJobMonitor.OnDemandScanProcessing = OnDemandScanProcessing;
                    scanJobMonitor.RunningInContainer = DornenoGlobal.RunningInContainer();
                    // The detection interval is multiplied by 1000 before it is stored, so an
                    // interval of 5 is passed as 5000.
                    scanJobMonitor.Configuration.Add("TimerInterval", DornenoGlobal.ConvertNumToStr(m_App.Config.ScanDetectionInterval * 1000));
                    string sExcludedScanDirectories = GetExcludedScanDirectories();
                    scanJobMonitor.Configuration.Add("ExcludedScansourceSubDirs", sExcludedScanDirectories);

                    // The admin section is passed only when it differs, case-insensitively, from
                    // the default "DornenoAdmin".
                    if (String.Compare(m_sAdminSection, "DornenoAdmin", true) != 0)
                    {
                        scanJobMonitor.Configuration.Add("DornenoAdminSection", m_sAdminSection);
                    }

                    m_App.Config.CopySettingsToScanJobMonitor(scanJobMonitor);
                    scanJobMonitor.Configuration.Add("DetectQRSplitterPages", (DetectQRSplitterPages == true) ? "1" : "0");
                    scanJobMonitor.Configuration.Add("Profiling", (m_App.Config.IsProfiling == true) ? "1" : "0");
                    scanJobMonitor.Configuration.Add("ProcessName", "DornenoBackgroundService");
                    scanJobMonitor.Configuration.Add("DisableBarcodeDetection", (m_App.Config.DisableBarcodeDetectionInScanMonitor == true) ? "1" : "0");
                    scanJobMonitor.Configuration.Add("PerformanceStatsCollection", (m_App.Config.ScanmonitorPerformanceStatsCollection == true) ? "1" : "0");
                    scanJobMonitor.Configuration.Add("PerformanceStatsFrequencyMinutes", m_App.Config.ScanmonitorPerformanceStatsFrequencyMinutes.ToString());
                    scanJobMonitor.Configuration.Add("PerformanceStatsDirectory", m_App.Config.TempPath);

                    if (scanJobMonitor.CollectPerfStats)
                    {
                        perfStats = new PerfStats(scanJobMonitor);
                    }

                    scanJobMonitor.RemoveTempFiles();

                    for (int i = 0; i < m_App.Config.FaxWatchers.Count; i++)
                    {
                        ConfigFax.FaxWatcher faxWatcher = m_App.Config.FaxWatchers[i];
                        string sScanSourceUser = m_App.Config.ScanSourceUserDir(faxWatcher.UserName);
                        scanJobMonitor.AddScanWatcher(faxWatcher.InputPath, faxWatcher.FaxName, sScanSourceUser, false, false);
                    }
                    // Is "1" only when ScanSource holds no %USER% placeholder, so removing it left
                    // the path unchanged; for example D:\Scans\%USER% gives "0".
                    scanJobMonitor.Configuration.Add("LookForScanFilesInRootDirectory", (string.Compare(sScanSourceRoot, m_App.Config.ScanSource, true) == 0) ? "1" : "0");

                    // The barcode file is created with this monitor, after the handler is
                    // attached, and returned so RefreshScans can dispose it.
                    scanJobMonitor.AddScanWatcher(sScanSourceRoot, true);
                    scanJobMonitor.OnScanBatchComplete += new Scanning.ScanJobMonitor.ScanBatchComplete(m_ScanJobMonitor_OnScanBatchComplete);
                    barcodeFile = new BarcodeBackground(this.m_App, scanJobMonitor, false);
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }

            return scanJobMonitor;
        }

        /// <summary>
        /// Get list of directories (relative to scansource root) that should be excluded when
        /// parsing scansource.
        /// Excluded sub directories are split by '|' characters
        /// </summary>
        private string GetExcludedScanDirectories()
        {
            // Starts from the configured exclusion list and compares against a lowercased root
            // ending in a backslash, the form ProcessExcludedDir needs for its prefix test.
            // Barcode watchers are all checked; fax watchers only when IsValid.
            string retValue = m_App.Config.ExcludedScansourceSubDirs;
            string scanSourceRoot = m_App.Config.ScanSource.Replace("%USER%", "").ToLower();
            try
            {
                if (!scanSourceRoot.EndsWith("\\"))
                {
                    scanSourceRoot = scanSourceRoot + "\\";
                }

                if (m_App.Config.BarcodeWatchers != null)
                {
                    foreach (ConfigBarcode.BarcodeWatcher barcodeWatcher in m_App.Config.BarcodeWatchers)
                    {
                        ProcessExcludedDir(scanSourceRoot, barcodeWatcher.InputPath, ref retValue);
                    }
                }

                if (m_App.Config.FaxWatchers != null)
                {
                    foreach (ConfigFax.FaxWatcher faxWatcher in m_App.Config.FaxWatchers)
                    {
                        if (faxWatcher.IsValid)
                        {
                            ProcessExcludedDir(scanSourceRoot, faxWatcher.InputPath, ref retValue);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }

            return retValue;
        }


        /// <summary>
        /// If supplied path is inside the scanSource root of the monitor, check if the relative sub firectory
        /// is already in the excluded list.  If not, add it.
        /// </summary>
        private void ProcessExcludedDir(string sScanSourceRoot, string sInputPath, ref string sExcludedDirsList)
        {
            // Only the input path is lowercased here, so the root must already be lowercase. For
            // example root d:\scans\ and input D:\Scans\Fax1 give the relative part fax1, trimmed
            // by TrimPath and added to the '|'-separated list; a path outside the root adds
            // nothing.
            sInputPath = sInputPath.ToLower();
            if (sInputPath.StartsWith(sScanSourceRoot))
            {
                sInputPath = DornenoFso.TrimPath(sInputPath.Substring(sScanSourceRoot.Length));

                if (sInputPath.Length > 0)
                {
                    DornenoGlobal.AddStringToList(ref sExcludedDirsList, sInputPath, "|", false);
                }
            }
        }
        #endregion Private Methods
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Backend;
using Dorneno.BackgroundServices;
using Dorneno.DornenoApp;

namespace Examples
{
    // 012's on-demand scan (J27): one pass of the scan monitor over the scan source (setting SCANSOURCE,
    // here [folder]/%USER%) as a caller of OnDemandScanQueue asks for it. Scans get a batch description
    // <scan>.dsi; QR splitter pages stay off because the licence option BARC refuses (traced).
    //   mono examples/bin/Debug/Examples.exe OnDemandScan [folder]
    public static class OnDemandScan
    {
        public static void Run(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            string source = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(Path.GetTempPath(), "dorneno-scansource-example");
            Directory.CreateDirectory(Path.Combine(source, "jan"));
            string scan = Path.Combine(source, "jan", "scan-" + DateTime.Now.ToString("HHmmss") + ".pdf");
            File.WriteAllText(scan, "%PDF-1.4 scanned page");
            var app = new App(App.GetDornenoAdminIniPath());
            ParamSql.Exec(app, "REPLACE INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES ('SCANSOURCE', @p0)", Path.Combine(source, "%USER%"));

            OnDemandScanQueue.Initialize();
            OnDemandScanQueue.RequestOnDemandScanProcess(new App(App.GetDornenoAdminIniPath()));
            for (int i = 0; i < 100 && !File.Exists(scan + ".dsi"); i++)
                Thread.Sleep(100);
            OnDemandScanQueue.Terminate();
            Console.WriteLine(File.Exists(scan + ".dsi") ? scan + ".dsi:\n" + File.ReadAllText(scan + ".dsi") : "no batch description written");
        }
    }
}

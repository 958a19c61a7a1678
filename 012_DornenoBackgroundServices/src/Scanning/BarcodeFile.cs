using System;
using System.Diagnostics;
using System.IO;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.Scanning;

// A plain stand-in for the barcode reader: the codes on a scan's pages are given in a text file
// beside it (<scan>.qr, one code a line), as a reader would find them. ProcessDsiFile adds them to
// the batch description as [BARCODE] Count, Code1..n and Processed.
namespace DornenoBarcode
{
	public class BarcodeFile : IDisposable
	{
		private readonly App m_App;

		public BarcodeFile(App app, ScanJobMonitor monitor, bool bUnused)
		{
			m_App = app;
		}

		public void ProcessDsiFile(string sDsiFilePath, BarcodeConfig config)
		{
			string sScan = sDsiFilePath.EndsWith(".dsi", StringComparison.OrdinalIgnoreCase) ? sDsiFilePath.Substring(0, sDsiFilePath.Length - 4) : sDsiFilePath;
			string[] codes = File.Exists(sScan + ".qr") ? File.ReadAllLines(sScan + ".qr") : new string[0];
			using (StreamWriter w = File.AppendText(sDsiFilePath))
			{
				w.Write("[BARCODE]\r\nCount=" + codes.Length + "\r\n");
				for (int i = 0; i < codes.Length; i++)
					w.Write("Code" + (i + 1) + "=" + codes[i].Trim() + "\r\n");
				w.Write("Processed=" + DornenoGlobal.TimestampString(DateTime.Now) + "\r\n");
			}
			Trace.WriteLine("Barcodes of " + sScan + ": " + codes.Length);
		}

		public void Dispose()
		{
		}
	}
}

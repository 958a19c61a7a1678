using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.Scanning;
using ZXing;
using ZXing.Common;

// The barcode reader of the on-demand scan: ProcessDsiFile reads the QR codes on a scan's pages
// with NuGet ZXing.Net (image files and their frames through System.Drawing; PDF pages rendered by
// the core's Item with pdftoppm, as for 014's image service) and adds them to the batch
// description as [BARCODE] Count, Code1..n and Processed.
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
			BarcodeReader reader = new BarcodeReader { Options = new DecodingOptions { PossibleFormats = new[] { BarcodeFormat.QR_CODE }, TryHarder = true } };
			List<string> codes = new List<string>();
			foreach (Bitmap page in Pages(sScan))
				using (page)
					foreach (Result r in reader.DecodeMultiple(page) ?? new Result[0])
						codes.Add(r.Text);
			using (StreamWriter w = File.AppendText(sDsiFilePath))
			{
				w.Write("[BARCODE]\r\nCount=" + codes.Count + "\r\n");
				for (int i = 0; i < codes.Count; i++)
					w.Write("Code" + (i + 1) + "=" + codes[i].Trim() + "\r\n");
				w.Write("Processed=" + DornenoGlobal.TimestampString(DateTime.Now) + "\r\n");
			}
			Trace.WriteLine("Barcodes of " + sScan + ": " + codes.Count);
		}

		/// <summary>
		/// The pages of a scan: the pages of a PDF, or the frames of an image file (a multi-page TIFF has several).
		/// </summary>
		private IEnumerable<Bitmap> Pages(string sScan)
		{
			if (string.Compare(Path.GetExtension(sScan), ".pdf", true) == 0)
			{
				for (int i = 1; i <= DornenoAspose.PdfPageCount(sScan); i++)
					using (MemoryStream ms = m_App.Item.CreatePngThumbnailStream(sScan, Size.Empty, i))
						yield return new Bitmap(ms);
				yield break;
			}
			using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(sScan))))
			{
				int iFrames = Array.IndexOf(img.FrameDimensionsList, FrameDimension.Page.Guid) >= 0 ? img.GetFrameCount(FrameDimension.Page) : 1;
				for (int i = 0; i < iFrames; i++)
				{
					if (iFrames > 1)
						img.SelectActiveFrame(FrameDimension.Page, i);
					yield return new Bitmap(img);
				}
			}
		}

		public void Dispose()
		{
		}
	}
}

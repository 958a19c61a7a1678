using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// Page images of file items for the image processing service (014). Image files are read,
	/// scaled and cut with System.Drawing (libgdiplus under Mono); a page of a PDF is rendered by
	/// pdftoppm (Debian poppler-utils) at 96 dpi. Scaling keeps the aspect: the image fits the
	/// asked box; a box with a zero side means the page's own size.
	/// </summary>
	public partial class Item
	{
		private const int PDF_RENDER_DPI = 96;

		/// <summary>
		/// PNG bytes of the first page of a file item, fitted in the box of the type: "WxH"
		/// (e.g. "200x150"), or SMALL (64), MEDIUM (128, also the default) or LARGE (256).
		/// </summary>
		/// <exception cref="FileNotFoundException">no file item or no file with that key</exception>
		public byte[] GetThumbnail(string sBlobKey, string sType)
		{
			using (MemoryStream ms = CreatePngThumbnailStream(GetItemFilePath(sBlobKey), ThumbnailSize(sType), 1))
				return ms.ToArray();
		}

		/// <summary>
		/// Renders the first page of a file item to a PNG that fits iTargetWidth x iTargetHeight,
		/// in Config.TempPath; returns the PNG's path.
		/// </summary>
		public string ConvertToPNG(string sItemKey, int iTargetWidth, int iTargetHeight)
		{
			string sPath = DornenoTempFile.GetTempFileName(m_App.Config.TempPath, ".png");
			using (MemoryStream ms = CreatePngThumbnailStream(GetItemFilePath(sItemKey), new Size(iTargetWidth, iTargetHeight), 1))
				File.WriteAllBytes(sPath, ms.ToArray());
			return sPath;
		}

		/// <summary>
		/// A page (1-based) of an image or PDF file as PNG, fitted in the size.
		/// </summary>
		public MemoryStream CreatePngThumbnailStream(string sFile, Size size, int iPageNumber)
		{
			using (Bitmap bmPage = RenderPage(sFile, iPageNumber))
			using (Bitmap bmFit = FitImage(bmPage, size, m_App.Config.FileviewerInterpolationMode))
			{
				MemoryStream ms = new MemoryStream();
				bmFit.Save(ms, ImageFormat.Png);
				ms.Position = 0;
				return ms;
			}
		}

		/// <summary>
		/// As the file form, for the content of a file with the extension (".pdf", ".png", …).
		/// </summary>
		public MemoryStream CreatePngThumbnailStream(Stream strInput, string sExtension, Size size, int iPageNumber)
		{
			string sTemp = DornenoTempFile.GetTempFileName(m_App.Config.TempPath, sExtension);
			try
			{
				using (FileStream fs = File.Create(sTemp))
					strInput.CopyTo(fs);
				return CreatePngThumbnailStream(sTemp, size, iPageNumber);
			}
			finally
			{
				File.Delete(sTemp);
			}
		}

		/// <summary>
		/// Writes a page (number as text, "" = 1) of a scanned file as PNG fitted in iWidth x
		/// iHeight to the stream (a new one when null); false when it cannot be rendered.
		/// </summary>
		/// <param name="sItemName">name of the scan, for the trace</param>
		public bool ScansToPNG(string sSourceFilePath, ref MemoryStream msOutput, string sItemName, string sPageNumber, int iWidth, int iHeight)
		{
			try
			{
				int iPage = string.IsNullOrEmpty(sPageNumber) ? 1 : int.Parse(sPageNumber, CultureInfo.InvariantCulture);
				using (MemoryStream ms = CreatePngThumbnailStream(sSourceFilePath, new Size(iWidth, iHeight), iPage))
				{
					if (msOutput == null)
						msOutput = new MemoryStream();
					ms.CopyTo(msOutput);
					msOutput.Position = 0;
				}
				return true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("ScansToPNG " + sItemName + " page " + sPageNumber + ": " + ex.Message, "ERROR");
				return false;
			}
		}

		/// <summary>
		/// The file shown for a file item (the scan's PDF for a scan).
		/// </summary>
		private string GetItemFilePath(string sItemKey)
		{
			OGaltaNiaBlob blob = string.IsNullOrEmpty(sItemKey) ? null : GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sItemKey, m_App) as OGaltaNiaBlob;
			if (blob == null)
				throw new FileNotFoundException("No file item with key '" + sItemKey + "'");
			if (!File.Exists(blob.FileName))
				throw new FileNotFoundException("The file of item " + sItemKey + " is missing", blob.FileName);
			return blob.FileName;
		}

		private static Size ThumbnailSize(string sType)
		{
			string s = (sType ?? "").Trim().ToUpperInvariant();
			string[] parts = s.Split('X');
			int w, h;
			if (parts.Length == 2 && int.TryParse(parts[0], out w) && int.TryParse(parts[1], out h) && w > 0 && h > 0)
				return new Size(w, h);
			int iSide = (s == "SMALL") ? 64 : (s == "LARGE") ? 256 : 128;
			return new Size(iSide, iSide);
		}

		/// <summary>
		/// A page (1-based) of a PDF (through pdftoppm) or of an image file (its frames) as bitmap.
		/// </summary>
		private Bitmap RenderPage(string sFile, int iPageNumber)
		{
			if (!File.Exists(sFile))
				throw new FileNotFoundException("File not found", sFile);
			if (iPageNumber < 1)
				iPageNumber = 1;
			if (string.Compare(Path.GetExtension(sFile), ".pdf", true) != 0)
			{
				using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(sFile))))
				{
					int iFrames = Array.IndexOf(img.FrameDimensionsList, FrameDimension.Page.Guid) >= 0 ? img.GetFrameCount(FrameDimension.Page) : 1;
					if (iPageNumber > iFrames)
						throw new ArgumentOutOfRangeException("iPageNumber", iPageNumber, sFile + " has " + iFrames + " page(s)");
					if (iFrames > 1)
						img.SelectActiveFrame(FrameDimension.Page, iPageNumber - 1);
					return new Bitmap(img);
				}
			}
			string sPrefix = DornenoTempFile.GetTempFileName(m_App.Config.TempPath, "");
			try
			{
				ProcessStartInfo psi = new ProcessStartInfo("pdftoppm", string.Format(CultureInfo.InvariantCulture,
					"-f {0} -l {0} -r {1} -png -singlefile \"{2}\" \"{3}\"", iPageNumber, PDF_RENDER_DPI, sFile, sPrefix));
				psi.UseShellExecute = false;
				psi.CreateNoWindow = true;
				psi.RedirectStandardError = true;
				using (Process p = Process.Start(psi))
				{
					string sError = p.StandardError.ReadToEnd();
					if (!p.WaitForExit(120000) || p.ExitCode != 0 || !File.Exists(sPrefix + ".png"))
						throw new InvalidOperationException("pdftoppm could not render page " + iPageNumber + " of " + sFile + ": " + sError.Trim());
				}
				using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(sPrefix + ".png"))))
					return new Bitmap(img);
			}
			finally
			{
				File.Delete(sPrefix);
				File.Delete(sPrefix + ".png");
			}
		}

		/// <summary>
		/// The image scaled to fit the box, keeping its aspect (at least 1 pixel a side); a copy
		/// of its own size when a side of the box is 0 or less.
		/// </summary>
		private static Bitmap FitImage(Image img, Size box, InterpolationMode mode)
		{
			Size target = img.Size;
			if (box.Width > 0 && box.Height > 0)
			{
				double dScale = Math.Min((double)box.Width / img.Width, (double)box.Height / img.Height);
				target = new Size(Math.Max(1, (int)Math.Round(img.Width * dScale)), Math.Max(1, (int)Math.Round(img.Height * dScale)));
			}
			Bitmap bm = new Bitmap(target.Width, target.Height, PixelFormat.Format32bppArgb);
			using (Graphics g = Graphics.FromImage(bm))
			{
				g.InterpolationMode = mode;
				g.DrawImage(img, new Rectangle(Point.Empty, target));
			}
			return bm;
		}
	}
}

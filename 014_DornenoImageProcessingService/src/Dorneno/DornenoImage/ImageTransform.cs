using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;

namespace Dorneno.DornenoImage
{
	/// <summary>
	/// Pages of scanned files (image files; a multi-page TIFF holds one page a frame) as PNG,
	/// scaled with System.Drawing to fit the asked size, keeping the aspect.
	/// </summary>
	public static class ImageTransform
	{
		/// <summary>
		/// Writes the page (number as text, "" = 1) as PNG fitted in iWidth x iHeight (0 = own
		/// size) to the stream (a new one when null); false when the page cannot be read.
		/// </summary>
		/// <param name="sItemName">name of the scan, for the trace</param>
		public static bool ScansToPNG(string sSourceFilePath, ref MemoryStream msOutput, string sItemName, string sPageNumber, int iWidth, int iHeight, InterpolationMode mode)
		{
			try
			{
				int iPage = string.IsNullOrEmpty(sPageNumber) ? 1 : int.Parse(sPageNumber, CultureInfo.InvariantCulture);
				using (Bitmap bm = ScanPage(sSourceFilePath, iPage, iWidth, iHeight, mode))
				{
					if (msOutput == null)
						msOutput = new MemoryStream();
					bm.Save(msOutput, ImageFormat.Png);
					msOutput.Position = 0;
				}
				return true;
			}
			catch (Exception ex)
			{
				System.Diagnostics.Trace.WriteLine("ScansToPNG " + sItemName + " page " + sPageNumber + ": " + ex.Message, "ERROR");
				return false;
			}
		}

		/// <summary>
		/// The first page of the scanned file as PNG fitted in iWidth x iHeight, written beside
		/// the system's temporary files; returns its path.
		/// </summary>
		public static string ScanPageToImage(string sSourceFilePath, int iWidth, int iHeight, InterpolationMode mode)
		{
			string sPath = DornenoTempFile.GetTempFileName(Path.GetTempPath(), ".png");
			using (Bitmap bm = ScanPage(sSourceFilePath, 1, iWidth, iHeight, mode))
				bm.Save(sPath, ImageFormat.Png);
			return sPath;
		}

		private static Bitmap ScanPage(string sFile, int iPage, int iWidth, int iHeight, InterpolationMode mode)
		{
			using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(sFile))))
			{
				int iFrames = Array.IndexOf(img.FrameDimensionsList, FrameDimension.Page.Guid) >= 0 ? img.GetFrameCount(FrameDimension.Page) : 1;
				if (iPage < 1 || iPage > iFrames)
					throw new ArgumentOutOfRangeException("iPage", iPage, sFile + " has " + iFrames + " page(s)");
				if (iFrames > 1)
					img.SelectActiveFrame(FrameDimension.Page, iPage - 1);
				Size target = img.Size;
				if (iWidth > 0 && iHeight > 0)
				{
					double dScale = Math.Min((double)iWidth / img.Width, (double)iHeight / img.Height);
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
}

using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoImage
{
	/// <summary>
	/// Page counts of the files the viewer shows.
	/// </summary>
	public static class DornenoThumbnail
	{
		/// <summary>
		/// Pages of a PDF (read by the core's PDF reader) or frames of an image file; 0 when the
		/// file is neither.
		/// </summary>
		/// <param name="sFontsPath">fonts folder of the renderer (PDF and image files need none)</param>
		/// <exception cref="FileNotFoundException">the file is not there</exception>
		public static int GetPageCount(string sFileName, string sFontsPath)
		{
			if (!File.Exists(sFileName))
				throw new FileNotFoundException("File not found", sFileName);
			if (string.Compare(Path.GetExtension(sFileName), ".pdf", true) == 0)
				return DornenoAspose.PdfPageCount(sFileName);
			try
			{
				using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(sFileName))))
					return Array.IndexOf(img.FrameDimensionsList, FrameDimension.Page.Guid) >= 0 ? img.GetFrameCount(FrameDimension.Page) : 1;
			}
			catch (ArgumentException)
			{
				return 0;
			}
		}
	}
}

using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using Dorneno.DornenoApp;
using Dorneno.GaltaNias;

namespace Dorneno.DornenoImage
{
	/// <summary>
	/// A page of a file as SVG: the page rendered to PNG (at its own size) and embedded in an
	/// SVG document of that size.
	/// </summary>
	public static class DornenoSvgDocument
	{
		/// <param name="sKey">key of a file item; with bUnlinkedFile the path of a file that no item holds</param>
		/// <param name="iPageNumber">page, from 1</param>
		/// <param name="bReturnMaxPageLimitExceedError">a page beyond the last gives an error text instead of an exception</param>
		public static string ConvertToSVG(App app, string sKey, bool bUnlinkedFile, int iPageNumber, bool bReturnMaxPageLimitExceedError)
		{
			string sFile = sKey;
			if (!bUnlinkedFile)
			{
				OGaltaNiaBlob blob = string.IsNullOrEmpty(sKey) ? null : Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sKey, app) as OGaltaNiaBlob;
				if (blob == null)
					throw new FileNotFoundException("No file item with key '" + sKey + "'");
				sFile = blob.FileName;
			}
			int iPages = DornenoThumbnail.GetPageCount(sFile, app.Config.FontsPath);
			if (iPageNumber < 1 || iPageNumber > iPages)
			{
				string sError = "MAXPAGELIMITEXCEEDED: page " + iPageNumber + " of " + iPages;
				if (bReturnMaxPageLimitExceedError)
					return sError;
				throw new ArgumentOutOfRangeException("iPageNumber", iPageNumber, sError);
			}
			using (MemoryStream ms = app.Item.CreatePngThumbnailStream(sFile, Size.Empty, iPageNumber))
			using (Image img = Image.FromStream(ms))
			{
				return string.Format(CultureInfo.InvariantCulture,
					"<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\"{0}\" height=\"{1}\" viewBox=\"0 0 {0} {1}\">\n" +
					"<image x=\"0\" y=\"0\" width=\"{0}\" height=\"{1}\" xlink:href=\"data:image/png;base64,{2}\"/>\n</svg>",
					img.Width, img.Height, Convert.ToBase64String(ms.ToArray()));
			}
		}
	}
}

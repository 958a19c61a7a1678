using System;
using System.Diagnostics;
using UglyToad.PdfPig;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Reading PDF files (015 calls it by this name), through the NuGet package PdfPig.
	/// </summary>
	public static class DornenoAspose
	{
		/// <summary>
		/// Number of pages of a PDF file; 0 when it cannot be read.
		/// </summary>
		public static int PdfPageCount(string sPdfPath)
		{
			try
			{
				using (PdfDocument doc = PdfDocument.Open(sPdfPath))
					return doc.NumberOfPages;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("PdfPageCount " + sPdfPath + ": " + ex.Message, "ERROR");
				return 0;
			}
		}
	}
}

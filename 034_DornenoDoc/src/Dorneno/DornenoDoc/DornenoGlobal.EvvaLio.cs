using System;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.PDFConvertorService;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// The client side of the PDF converter service (025 EvvaLio).
	/// </summary>
	public static partial class DornenoGlobal
	{
		/// <summary>
		/// Name under which the PDF converter publishes its IPDFConvertorServiceCall over .NET
		/// Remoting (tcp://127.0.0.1:&lt;Config.PdfConvertorServiceTcpChannel&gt;/PDFConvertorServiceCall).
		/// </summary>
		public const string PDFCONVERTOR_URI = "PDFConvertorServiceCall";

		/// <summary>
		/// Hands the request to the PDF converter: "" when it took it, else why not.
		/// </summary>
		private static string SendCallToPdfConvertor(App app, string sItemKey, string sTargetPath, string sUserName, bool bSignPdf, bool bCreateNewCopy, bool bScanPdf)
		{
			string sUrl = "tcp://127.0.0.1:" + app.Config.PdfConvertorServiceTcpChannel + "/" + PDFCONVERTOR_URI;
			try
			{
				IPDFConvertorServiceCall call = (IPDFConvertorServiceCall)Activator.GetObject(typeof(IPDFConvertorServiceCall), sUrl);
				call.SendCall(sItemKey, sTargetPath ?? string.Empty, sUserName ?? string.Empty, bSignPdf, bCreateNewCopy, bScanPdf);
				return string.Empty;
			}
			catch (Exception ex)
			{
				string sError = "The PDF converter at " + sUrl + " did not take the request for item " + sItemKey + ": " + ex.Message;
				Trace.WriteLine(sError, "ERROR");
				return sError;
			}
		}
	}
}

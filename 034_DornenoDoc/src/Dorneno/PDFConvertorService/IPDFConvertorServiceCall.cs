namespace Dorneno.PDFConvertorService
{
	/// <summary>
	/// The remoting call of the PDF converter service (025 EvvaLio, which implements it in
	/// EvvaLioCall): asks for the PDF of an item's file and tells how that request went. It lives
	/// in the core so that the core's client (DornenoGlobal.SendCallToConvertToPdf) and the
	/// service both see it.
	/// </summary>
	public interface IPDFConvertorServiceCall
	{
		/// <summary>
		/// How the request for the item went; "" when the service knows of none.
		/// </summary>
		string GetConversionStatus(string sBlobKey);

		void SendCall(string sSourceKey, string sTargetFileDesc, string sUserName);

		void SendCall(string sSourceKey, string sTargetFileDesc, string sUserName, bool bSignPdf);

		/// <summary>
		/// Asks for the PDF of the file of the item sSourceKey; sTargetFileDesc "" puts it beside
		/// the file, where OGaltaNiaBlob looks for it once field BOL8 is set.
		/// </summary>
		void SendCall(string sSourceKey, string sTargetFileDesc, string sUserName, bool bSignPdf, bool bCreateNewCopy, bool bScanPdf = false);
	}
}

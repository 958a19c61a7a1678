using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The setting of the PDF converter service (025 EvvaLio).
	/// </summary>
	public partial class Config
	{
		/// <summary>
		/// Port on 127.0.0.1 where the PDF converter listens for remoting calls (setting
		/// PDFCONVERTORSERVICETCPCHANNEL; default 9001).
		/// </summary>
		public int PdfConvertorServiceTcpChannel
		{
			get
			{
				int iPort = DornenoGlobal.ConvertNullToInt32(GetGlobalVar("PDFCONVERTORSERVICETCPCHANNEL", "9001"));
				return (iPort > 0) ? iPort : 9001;
			}
		}
	}
}

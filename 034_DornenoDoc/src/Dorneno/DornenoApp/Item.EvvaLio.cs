namespace Dorneno.DornenoApp
{
	/// <summary>
	/// What the PDF converter service (025 EvvaLio) writes on an item.
	/// </summary>
	public partial class Item
	{
		/// <summary>
		/// Sets ('1') or clears ('0') field BOL8 of the item: the PDF of its file lies beside the
		/// file (OGaltaNiaBlob polls this flag after asking for the PDF). False when no row changed.
		/// </summary>
		public bool SetPdfConverted(string sItemKey, bool bConverted)
		{
			return m_App.DataConn.SqlParamExec("UPDATE ITEM SET BOL8 = @p1 WHERE ITEM_KEY = @p0", sItemKey, bConverted ? "1" : "0") > 0;
		}
	}
}

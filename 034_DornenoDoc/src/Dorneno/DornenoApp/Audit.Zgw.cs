using System.Data;
using System.Globalization;
using System.Xml;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	public partial class Audit
	{
		/// <summary>
		/// The audit tab of an item: a node whose inner XML is
		/// &lt;AUDIT&gt;&lt;AUDIT_RECORD&gt;&lt;AUDIT_TYPE/&gt;&lt;CHANGES/&gt;&lt;DATE_TIME/&gt;&lt;USER_NAME/&gt;&lt;/AUDIT_RECORD&gt;…&lt;/AUDIT&gt;,
		/// one record per AUDIT row of the item, oldest first (CHANGES = AUDIT_DETAILS). Null when
		/// auditing is off (setting AUDIT = 0).
		/// </summary>
		public XmlNode GetItemAuditDataFolderTab(string sItemKey)
		{
			if (m_App.Config.GetGlobalVar("AUDIT", "1") == "0")
				return null;
			XmlDocument doc = new XmlDocument();
			XmlElement tab = doc.CreateElement("FOLDERTAB");
			doc.AppendChild(tab);
			XmlElement audit = doc.CreateElement("AUDIT");
			tab.AppendChild(audit);
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT AUDIT_TYPE, AUDIT_DETAILS, AUDIT_DATE, AUDIT_USER FROM AUDIT WHERE AUDIT_RECORD_KEY = @p0 ORDER BY AUDIT_DATE", sItemKey ?? "");
			foreach (DataRow dr in dt.Rows)
			{
				XmlElement record = doc.CreateElement("AUDIT_RECORD");
				audit.AppendChild(record);
				Add(record, "AUDIT_TYPE", DornenoGlobal.ConvertNullAndTrim(dr["AUDIT_TYPE"]));
				Add(record, "CHANGES", DornenoGlobal.ConvertNullAndTrim(dr["AUDIT_DETAILS"]));
				Add(record, "DATE_TIME", DornenoGlobal.ConvertNullToDate(dr["AUDIT_DATE"]).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
				Add(record, "USER_NAME", DornenoGlobal.ConvertNullAndTrim(dr["AUDIT_USER"]));
			}
			return tab;
		}

		private static void Add(XmlElement parent, string sName, string sText)
		{
			XmlElement e = parent.OwnerDocument.CreateElement(sName);
			e.InnerText = sText;
			parent.AppendChild(e);
		}
	}
}

using System.Xml;

namespace Dorneno.DornenoAdmin
{
	/// <summary>
	/// A node of the app menu as the guard reads it. A struct: the guard starts from
	/// default(TreeNodeItem) and fills it.
	/// </summary>
	public struct TreeNodeItem
	{
		private string m_sRightsCheckKey;

		/// <summary>
		/// The key whose licence and rights decide about the node: attribute rightscheckkey, else
		/// the node's value.
		/// </summary>
		public string RightsCheckKey
		{
			get { return m_sRightsCheckKey ?? string.Empty; }
		}

		/// <summary>
		/// Reads the node's keys. The language picks the node's text in the menu, which the guard
		/// does not use.
		/// </summary>
		public void ParseFromXmlNode(XmlNode xnNode, string sLanguage)
		{
			string sKey = Attribute(xnNode, "rightscheckkey");
			m_sRightsCheckKey = sKey.Length > 0 ? sKey : Attribute(xnNode, "value");
		}

		private static string Attribute(XmlNode xnNode, string sName)
		{
			XmlAttribute attr = xnNode?.Attributes?[sName];
			return attr == null ? string.Empty : attr.Value.Trim();
		}
	}
}

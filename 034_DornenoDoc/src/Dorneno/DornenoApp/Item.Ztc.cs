using System;
using System.Xml;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// A node of an item's memo in XML form (&lt;MEMO&gt;&lt;Invoked&gt;…&lt;/Invoked&gt;&lt;/MEMO&gt;).
	/// Invoked: the call a workflow step made of a computer action, e.g.
	/// "Invoked ProcessResult{'case key','result id','table value key','','link instance key'}".
	/// </summary>
	public enum MemoNode
	{
		Invoked
	}

	public partial class Item
	{
		/// <summary>
		/// The text of the node (the first element of that name, case ignored) in the item's memo
		/// when that is XML; "" when the item, its memo or the node is not there.
		/// </summary>
		public string GetMemoDataFromXml(string sItemKey, MemoNode node)
		{
			string sMemo = QueryField("MEMO", sItemKey);
			if (sMemo.Length == 0 || !sMemo.StartsWith("<"))
				return string.Empty;
			try
			{
				XmlDocument xd = new XmlDocument();
				xd.LoadXml(sMemo);
				foreach (XmlNode xn in xd.SelectNodes("//*"))
					if (string.Compare(xn.LocalName, node.ToString(), true) == 0)
						return xn.InnerText.Trim();
			}
			catch (XmlException)
			{
			}
			return string.Empty;
		}
	}
}

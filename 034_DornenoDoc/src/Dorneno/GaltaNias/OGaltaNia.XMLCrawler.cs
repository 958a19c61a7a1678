/*
 * Imports items into ITEM from an XML document, optionally after an XSLT transformation, for the
 * App of a document object. ImportFile loads and transforms the file and passes the result to
 * Import. Import first checks every field name of every ITEM, then imports the top-level items
 * through the recursive ImportItem. ImportItem creates and commits one item, then its nested ITEM
 * elements below it, and returns how many items it wrote; a -1 from any of them ends the whole
 * import.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Xsl;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
	public partial class OGaltaNiaDocument
	{
		/// <summary>
		/// Created on first access and then reused for this document object.
		/// </summary>
		private OGaltaNiaXml m_Xml;

		public IGaltaNiaXml Xml
		{
			get { return m_Xml ?? (m_Xml = new OGaltaNiaXml(this)); }
		}
	}

	/// <summary>
	/// The XML import of items into ITEM (IGaltaNiaXml) for the App of a document object.
	/// </summary>
	public class OGaltaNiaXml : IGaltaNiaXml
	{
		private readonly OGaltaNia m_Owner;
		private string m_sTransformationFile = "";
		private string m_sCreatedBy = "";

		private static readonly string[] DATE_FORMATS = { "yyyyMMddHHmmss", "yyyyMMdd", "yyyy-MM-dd", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "dd-MM-yyyy" };

		public OGaltaNiaXml(OGaltaNia owner)
		{
			m_Owner = owner;
		}

		public string TransformationFile
		{
			set { m_sTransformationFile = value ?? ""; }
		}

		public string ImportCreatedBy
		{
			set { m_sCreatedBy = value ?? ""; }
		}

		public int ImportFile(string sPath, XsltArgumentList arguments)
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.Load(sPath);
				if (m_sTransformationFile.Length > 0)
				{
					XslCompiledTransform xslt = new XslCompiledTransform();
					xslt.Load(m_sTransformationFile, new XsltSettings(true, true), new XmlUrlResolver());
					XmlDocument xmlOut = new XmlDocument();
					// The writer must be disposed before xmlOut is used, because disposing it
					// completes the appended content.
					using (XmlWriter writer = xmlOut.CreateNavigator().AppendChild())
						xslt.Transform(xmlDoc, arguments, writer);
					xmlDoc = xmlOut;
				}
				return Import(xmlDoc);
			}
			catch (Exception ex)
			{
				// Any failure of loading, transforming or importing ends here with -1, including a
				// value that ToValue cannot convert.
				Trace.WriteLine("XML import of " + sPath + " failed: " + ex.Message, "ERROR");
				return -1;
			}
		}

		public int Import(XmlDocument xmlDoc)
		{
			App app = m_Owner.Application;
			XmlElement root = xmlDoc == null ? null : xmlDoc.DocumentElement;
			if (app == null || root == null || (root.LocalName != "ITEMS" && root.LocalName != "ITEM"))
			{
				Trace.WriteLine("XML import: no ITEMS or ITEM root", "ERROR");
				return -1;
			}
			// With an ITEM root, the root itself is the one top-level item; with an ITEMS root,
			// only its direct ITEM children are, and deeper ones come in through the recursion in
			// ImportItem.
			XmlNodeList items = root.LocalName == "ITEM" ? xmlDoc.SelectNodes("/*") : root.SelectNodes("*[local-name()='ITEM']");
			// every field is checked before anything is written
			foreach (XmlElement item in root.SelectNodes("descendant-or-self::*[local-name()='ITEM']"))
				foreach (XmlNode field in Fields(item))
					if (!app.Item.IsItemField(field.LocalName))
					{
						Trace.WriteLine("XML import: ITEM has no field " + field.LocalName, "ERROR");
						return -1;
					}
			// The counts of the top-level subtrees are added up; a -1 from any of them makes the
			// result -1, and items committed before it stay written.
			int nImported = 0;
			foreach (XmlElement item in items)
			{
				int n = ImportItem(app, item, null);
				if (n < 0)
					return -1;
				nImported += n;
			}
			return nImported;
		}

		private static System.Collections.Generic.List<XmlNode> Fields(XmlElement item)
		{
			var fields = new System.Collections.Generic.List<XmlNode>();
			// Namespace declarations are not fields; nested ITEM elements are children rather than
			// fields, and text nodes are ignored.
			foreach (XmlAttribute a in item.Attributes)
				if (a.Prefix != "xmlns" && a.Name != "xmlns")
					fields.Add(a);
			foreach (XmlNode n in item.ChildNodes)
				if (n is XmlElement && n.LocalName != "ITEM")
					fields.Add(n);
			return fields;
		}

		private int ImportItem(App app, XmlElement item, string sParentKey)
		{
			// The defaults are type DOCUMENT and no key; sKey.Length > 0 tells NewItem whether the
			// XML gave a key.
			string sType = "DOCUMENT", sKey = "";
			foreach (XmlNode field in Fields(item))
			{
				// An IT_PARENT_KEY from the XML is used only for a top-level item; a nested item
				// always goes below the enclosing item.
				if (field.LocalName == "ITEMTYPE_KEY") sType = field.InnerText.Trim();
				else if (field.LocalName == "IT_PARENT_KEY" && sParentKey == null) sParentKey = field.InnerText.Trim();
				else if (field.LocalName == "ITEM_KEY") sKey = field.InnerText.Trim();
			}
			OGaltaNia di = (OGaltaNia)Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromType(sType);
			di.Application = app;
			if (!di.NewItem(sParentKey ?? "", sType, sKey, true, sKey.Length > 0, false))
				return -1;
			DataRow dr = di.ItemDataRow;
			foreach (XmlNode field in Fields(item))
			{
				// Names are upper-cased to find the column; the three key fields were already used
				// for NewItem.
				string sName = field.LocalName.ToUpperInvariant();
				if (sName == "ITEM_KEY" || sName == "ITEMTYPE_KEY" || sName == "IT_PARENT_KEY")
					continue;
				DataColumn col = dr.Table.Columns[sName];
				dr[col] = ToValue(field.InnerText, col.DataType);
			}
			if (m_sCreatedBy.Length > 0)
				dr["ITEM_CREATED_BY"] = m_sCreatedBy;
			// The item is written before its children so that they are created under its key.
			if (!di.Commit())
				return -1;
			// Counts the item itself plus its subtree; an item with two children, one of which has
			// a child, returns 1 + 1 + (1 + 1) = 4.
			int nImported = 1;
			foreach (XmlNode child in item.ChildNodes)
				if (child is XmlElement && child.LocalName == "ITEM")
				{
					int n = ImportItem(app, (XmlElement)child, di.ItemKey);
					if (n < 0)
						return -1;
					nImported += n;
				}
			return nImported;
		}

		private static object ToValue(string sText, Type type)
		{
			// Blank text becomes DBNull. Dates must match one of DATE_FORMATS, and other types are
			// converted with the invariant culture, so "3.5" gives 3.5 for a decimal column; text
			// that does not match throws.
			sText = (sText ?? "").Trim();
			if (sText.Length == 0)
				return DBNull.Value;
			if (type == typeof(DateTime))
				return DateTime.ParseExact(sText, DATE_FORMATS, CultureInfo.InvariantCulture, DateTimeStyles.None);
			if (type == typeof(string))
				return sText;
			return Convert.ChangeType(sText, type, CultureInfo.InvariantCulture);
		}
	}
}

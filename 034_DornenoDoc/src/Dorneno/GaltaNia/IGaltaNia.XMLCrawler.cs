using System.Xml;
using System.Xml.Xsl;

namespace Dorneno.GaltaNia
{
	public partial interface IGaltaNiaDocument
	{
		/// <summary>
		/// The XML import of items (016 XMLCrawler).
		/// </summary>
		IGaltaNiaXml Xml { get; }
	}

	/// <summary>
	/// Imports items from XML: a root ITEMS with ITEM elements, or one ITEM. An ITEM's attributes
	/// and leaf child elements named after ITEM columns are its fields (ITEMTYPE_KEY, default
	/// DOCUMENT; IT_PARENT_KEY; ITEM_KEY when given); ITEM elements inside an ITEM become its
	/// children.
	/// </summary>
	public interface IGaltaNiaXml
	{
		/// <summary>
		/// XSLT that ImportFile applies to the file first (none when empty).
		/// </summary>
		string TransformationFile { set; }

		/// <summary>
		/// Written to ITEM_CREATED_BY of the imported items (the App's user when empty).
		/// </summary>
		string ImportCreatedBy { set; }

		/// <summary>
		/// Number of items created; -1 when the document is no import document, names a field
		/// that ITEM does not have (nothing is imported then) or an item could not be written.
		/// </summary>
		int Import(XmlDocument xmlDoc);

		/// <summary>
		/// Loads the file, applies TransformationFile with the arguments, and imports the result.
		/// </summary>
		int ImportFile(string sPath, XsltArgumentList arguments);
	}
}

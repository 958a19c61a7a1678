using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoDoc;

namespace Dorneno.GaltaNias
{
	/// <summary>
	/// The file item's members that 027's mail reception calls.
	/// </summary>
	public partial class OGaltaNiaBlob
	{
		private static readonly HashSet<string> s_hsNotFromContentControl = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
		{
			"ITEM_KEY", "IT_PARENT_KEY", "ITEMTYPE_KEY", "IT_SEQUENCE", "ITEM_CREATED", "ITEM_CREATED_BY", "ITEM_TIMESTAMP", "ITEM_DELETED"
		};

		public bool AllowAllFileExtensions
		{
			get { return m_bAllowAllFileExtensions; }
			set { m_bAllowAllFileExtensions = value; }
		}

		public string GetNewFileNameForItem(string sExtension)
		{
			return GetDefaultFileName(sExtension);
		}

		public bool StoreFile(string sDocumentItemKey, string sFilePath, string sTargetName)
		{
			bool bResult = StoreFile(sDocumentItemKey, sFilePath, sTargetName, false);
			if (bResult)
				UpdateParentMacros(null, true);
			return bResult;
		}

		/// <summary>
		/// Content controls of a document template are tagged with the names of item fields; their
		/// values travel as the file's custom properties. Each custom property named after a field
		/// of the parent item (other than its keys and stamps) is written to it.
		/// </summary>
		public void UpdateParentItemFromContentControl(string sFile)
		{
			OGaltaNia diParent = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(ParentItem, Application) as OGaltaNia;
			if (diParent == null || diParent.ItemDataRow == null)
				return;
			DataRow dr = diParent.ItemDataRow;
			bool bChanged = false;
			foreach (KeyValuePair<string, string> kv in DornenoGlobal.GetCustomProperties(sFile))
			{
				if (!dr.Table.Columns.Contains(kv.Key) || s_hsNotFromContentControl.Contains(kv.Key) || dr.Table.Columns[kv.Key].DataType != typeof(string))
					continue;
				dr[kv.Key] = kv.Value;
				bChanged = true;
			}
			if (bChanged)
				diParent.Commit();
		}
	}
}

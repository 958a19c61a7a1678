using System;
using System.Data;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNias;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// 027's mail reception uses GaltaNia also as the item object itself ("GaltaNia.GaltaNia di =
	/// new GaltaNiaDocument()"): the factory class is an item class too, with the members that
	/// the reception calls.
	/// </summary>
	public partial class GaltaNia : OGaltaNia
	{
		/// <summary>
		/// The item's memo (column MEMO); written by Commit().
		/// </summary>
		public string Memo
		{
			get { return (ItemDataRow != null) ? DornenoGlobal.ConvertNullAndTrim(ItemDataRow["MEMO"]) : string.Empty; }
			set
			{
				if (ItemDataRow != null)
					ItemDataRow["MEMO"] = value ?? string.Empty;
			}
		}

		/// <summary>
		/// Links this item as child of another item; the parent's type is looked up.
		/// </summary>
		public bool LinkItemByKey(string sParentKey, string sRelType, bool bPrimary)
		{
			return LinkItemByKey(sParentKey, sRelType, bPrimary, string.Empty);
		}

		/// <summary>
		/// Copies the fields that a link to an address or contact book carries into this item
		/// when they are empty here: COMPANY (from COMPANY, else TITLE of the linked item) and
		/// PHONE1. Then commits.
		/// </summary>
		public bool CopyLinkFields(string sLinkedItemKey)
		{
			OGaltaNia diLinked = GetIGaltaNiaFromKey(sLinkedItemKey, Application) as OGaltaNia;
			if (diLinked == null || diLinked.ItemDataRow == null || ItemDataRow == null)
				return false;
			DataRow drLinked = diLinked.ItemDataRow;
			string sCompany = DornenoGlobal.ConvertNullAndTrim(drLinked["COMPANY"]);
			if (sCompany.Length == 0)
				sCompany = DornenoGlobal.ConvertNullAndTrim(drLinked["TITLE"]);
			if (DornenoGlobal.ConvertNullAndTrim(ItemDataRow["COMPANY"]).Length == 0 && sCompany.Length > 0)
				ItemDataRow["COMPANY"] = sCompany;
			if (DornenoGlobal.ConvertNullAndTrim(ItemDataRow["PHONE1"]).Length == 0 && DornenoGlobal.ConvertNullAndTrim(drLinked["PHONE1"]).Length > 0)
				ItemDataRow["PHONE1"] = drLinked["PHONE1"];
			return Commit();
		}
	}

	/// <summary>
	/// A document as the mail reception creates it.
	/// </summary>
	public partial class GaltaNiaDocument : GaltaNia
	{
		public override string ItemType
		{
			get { return "DOCUMENT"; }
		}
	}
}

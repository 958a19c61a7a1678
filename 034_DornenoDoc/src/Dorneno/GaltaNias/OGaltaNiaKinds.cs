using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.GaltaNias
{
	/// <summary>
	/// A book (CONTAINER). Its ZTC flags are the ITEM columns ZTC_SHAREDCASETYPE and
	/// CONTRACTINGPARTNER.
	/// </summary>
	public partial class OGaltaNiaContainer : OGaltaNia, IGaltaNiaContainer
	{
		public OGaltaNiaContainer() : base()
		{
		}

		public OGaltaNiaContainer(string sItemKey, App app) : base(sItemKey, app)
		{
		}

		public override string ItemType
		{
			get { return "CONTAINER"; }
		}

		/// <summary>
		/// The book's cases are shared through a ZTC case type (column ZTC_SHAREDCASETYPE).
		/// </summary>
		public bool ZTCSharedCaseType
		{
			get { return ItemDataRow != null && DornenoGlobal.ConvertNullToBool(ItemDataRow["ZTC_SHAREDCASETYPE"]); }
		}

		/// <summary>
		/// The book is one of a contracting partner (column CONTRACTINGPARTNER).
		/// </summary>
		public bool IsContractingPartner
		{
			get { return ItemDataRow != null && DornenoGlobal.ConvertNullToBool(ItemDataRow["CONTRACTINGPARTNER"]); }
		}
	}

	/// <summary>
	/// A folder (case, FOLDER).
	/// </summary>
	public partial class OGaltaNiaFolder : OGaltaNia, IGaltaNiaFolder
	{
		public override string ItemType
		{
			get { return "FOLDER"; }
		}
	}

	/// <summary>
	/// A document (DOCUMENT); its files are BLOB children.
	/// </summary>
	public partial class OGaltaNiaDocument : OGaltaNia, IGaltaNiaDocument
	{
		public override string ItemType
		{
			get { return "DOCUMENT"; }
		}
	}

	/// <summary>
	/// A part of a file uploaded in parts (BLOBPART, child of its BLOB).
	/// </summary>
	public partial class OGaltaNiaBlobPart : OGaltaNia, IGaltaNiaBlobPart
	{
		public override string ItemType
		{
			get { return "BLOBPART"; }
		}
	}

	/// <summary>
	/// An item of a type that has no class of its own (SCAN pages, ...).
	/// </summary>
	public partial class OGaltaNiaItem : OGaltaNia
	{
		public OGaltaNiaItem(string sItemType) : base(sItemType)
		{
		}
	}
}

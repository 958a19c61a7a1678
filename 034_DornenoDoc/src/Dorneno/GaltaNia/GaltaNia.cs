using Dorneno.DornenoApp;
using Dorneno.GaltaNias;

namespace Dorneno.GaltaNia
{
	/// <summary>
	/// Creates the item object that fits an item type (CONTAINER, FOLDER, DOCUMENT, BLOB,
	/// BLOBPART; any other type gets the plain item).
	/// </summary>
	public partial class GaltaNia
	{
		/// <summary>
		/// Which links GetRelItemKeys follows: the ITEMREL rows only, or also the primary parent
		/// (IT_PARENT_KEY) and primary children of the ITEM rows.
		/// </summary>
		public enum ItemRelIncludeRecords
		{
			IRRFromRel,
			IRRAll,
			ExcludeShadowRelations   // the ITEMREL links only, not the primary parent/children that shadow them (as IRRFromRel)
		}

		/// <summary>
		/// An empty item object of the class for the type (no key, no App yet).
		/// </summary>
		public static IGaltaNia GetIGaltaNiaFromType(string sItemType)
		{
			switch ((sItemType ?? "").ToUpperInvariant())
			{
				case "CONTAINER":
					return new OGaltaNiaContainer();
				case "FOLDER":
					return new OGaltaNiaFolder();
				case "DOCUMENT":
					return new OGaltaNiaDocument();
				case "BLOB":
					return new OGaltaNiaBlob();
				case "BLOBPART":
					return new OGaltaNiaBlobPart();
				default:
					return NewItemOfOtherKind(sItemType);
			}
		}

		/// <summary>
		/// The item with the key; null when there is no such item or it is deleted.
		/// </summary>
		public static IGaltaNia GetIGaltaNiaFromKey(string sItemKey, App app)
		{
			if (string.IsNullOrEmpty(sItemKey) || app == null)
				return null;
			string sItemType = app.Item.GetItemType(sItemKey);
			if (sItemType.Length == 0)
				return null;
			return GetIGaltaNiaFromKey(sItemKey, app, sItemType);
		}

		/// <summary>
		/// The item with the key as an object of the class for the given type (not looked up;
		/// an empty type looks the type up).
		/// </summary>
		public static IGaltaNia GetIGaltaNiaFromKey(string sItemKey, App app, string sItemType)
		{
			if (string.IsNullOrEmpty(sItemType))
				return GetIGaltaNiaFromKey(sItemKey, app);
			OGaltaNia di = (OGaltaNia)GetIGaltaNiaFromType(sItemType);
			di.Application = app;
			di.ItemKey = sItemKey;
			return di;
		}
	}
}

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
					return new GaltaNiaContainer();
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
		/// The item with the key; for a key without an ITEM row (or a deleted item) the plain item,
		/// whose ItemDataRow is null and Exists false; null only for an empty key or no App.
		/// </summary>
		public static IGaltaNia GetIGaltaNiaFromKey(string sItemKey, App app)
		{
			if (string.IsNullOrEmpty(sItemKey) || app == null)
				return null;
			OGaltaNia di = (OGaltaNia)GetIGaltaNiaFromType(app.Item.GetItemType(sItemKey));
			di.Application = app;
			di.ItemKey = sItemKey;
			return di;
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

using System;
using System.Collections.Generic;
using System.Data;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNias;

namespace Dorneno.GaltaNia
{
	public partial class GaltaNia
	{
		/// <summary>
		/// The item class for a type that has no case in GetIGaltaNiaFromType: users, destruction
		/// lists and workflows have their own; any other type gets the plain item.
		/// </summary>
		private static IGaltaNia NewItemOfOtherKind(string sItemType)
		{
			switch ((sItemType ?? "").ToUpperInvariant())
			{
				case "USRINFO":
					return new OGaltaNiaUser();
				case "DESTRUCTIONLIST":
					return new OGaltaNiaDestructionList();
				case "WORKFLOWINSTANCE": return new OGaltaNiaWFInstance();
				case "CDECISION": return new OGaltaNiaDecision();
				case "WORKFLOW":
					return new GaltaNiaWorkFlow();
				case "WORKFLOWLINKINSTANCE":
					return new OGaltaNiaWFLinkInstance();
				default:
					return new OGaltaNiaItem(sItemType);
			}
		}
	}

	/// <summary>
	/// A book (CONTAINER) opened by its key, with the book queries of the screens.
	/// </summary>
	public partial class GaltaNiaContainer : OGaltaNiaContainer
	{
		/// <summary>
		/// Books of the system that are never deleted.
		/// </summary>
		private static readonly HashSet<string> s_hsSpecial = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
		{
			"RPTGLOBAL", "RPTPERSONAL", "TEMPLATES", "HTMLMAILTEMPLATES", "TEMPLATEBLOCKS", "WORKFLOWS", "DESTRUCTIONLISTS", "TRASH"
		};

		public GaltaNiaContainer() : base()
		{
		}

		public GaltaNiaContainer(string sItemKey, App app) : base(sItemKey, app)
		{
		}

		/// <summary>
		/// The book's name (TITLE).
		/// </summary>
		public string Title
		{
			get { return (ItemDataRow != null) ? DornenoGlobal.ConvertNullAndTrim(ItemDataRow["TITLE"]) : string.Empty; }
		}

		/// <summary>
		/// The rows of the books that this book links to by the relation type (or, with bParents,
		/// that link to this book), in the order of the links.
		/// </summary>
		public DataView GetRelContainers(string sRelType, bool bParents)
		{
			string sMine = bParents ? "CHILD_KEY" : "PARENT_KEY";
			string sOther = bParents ? "PARENT_KEY" : "CHILD_KEY";
			DataTable dt = Application.DataConn.SqlParamQuery("SELECT I.* FROM ITEMREL R JOIN ITEM I ON I.ITEM_KEY = R." + sOther +
				" WHERE R." + sMine + " = @p0 AND R.RELTYPE_KEY = @p1 AND I.ITEMTYPE_KEY = 'CONTAINER' AND R.ITEMREL_DELETED IS NULL AND I.ITEM_DELETED IS NULL ORDER BY R.SEQUENCE",
				ItemKey, sRelType ?? "");
			return new DataView(dt);
		}

		/// <summary>
		/// A book of the system (report, template, workflow books, ...).
		/// </summary>
		public static bool IsSpecialContainer(string sItemKey, App app)
		{
			return s_hsSpecial.Contains(sItemKey ?? "");
		}

		/// <summary>
		/// A menu of the admin screens (USERMENU, CONTAINERMENU, ...): its key ends in MENU.
		/// </summary>
		public static bool IsAdminMenu(string sItemKey)
		{
			return (sItemKey ?? "").EndsWith("MENU", StringComparison.OrdinalIgnoreCase);
		}
	}

	/// <summary>
	/// A workflow (WORKFLOW item); its name is TITLE.
	/// </summary>
	public partial class GaltaNiaWorkFlow : OGaltaNia, IGaltaNiaWorkFlow
	{
		public GaltaNiaWorkFlow() : base()
		{
		}

		public GaltaNiaWorkFlow(string sItemKey, App app) : base(sItemKey, app)
		{
		}

		public override string ItemType
		{
			get { return "WORKFLOW"; }
		}
	}
}

using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoDoc
{
	public partial class DefaultComputerAction
	{
		/// <summary>
		/// Actions without audit records.
		/// </summary>
		public DefaultComputerAction(App app)
			: this(app, false)
		{
		}

		/// <summary>
		/// Sets a field of the item to the value and writes the item (raising its UPDATE event).
		/// False when the item or the field is not there, or the write failed.
		/// </summary>
		/// <param name="sWorkflowKey">workflow that asked for the change ("" for none); traced</param>
		/// <param name="sLinkInstanceKey">workflow step that asked for the change ("" for none); traced</param>
		/// <param name="bOnlyWhenEmpty">leave a field that has a value as it is</param>
		public bool ChangeItemFieldValue(string sWorkflowKey, string sLinkInstanceKey, string sItemKey, string sField, string sValue, bool bOnlyWhenEmpty)
		{
			IGaltaNia di = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sItemKey, m_App);
			if (di == null || di.ItemDataRow == null || !m_App.Item.IsItemField(sField))
			{
				Trace.WriteLine("ChangeItemFieldValue: no item " + sItemKey + " or no field " + sField, "WARNING");
				return false;
			}
			if (bOnlyWhenEmpty && DornenoGlobal.ConvertNullAndTrim(di.ItemDataRow[sField]).Length > 0)
				return true;
			di.ItemDataRow[sField] = string.IsNullOrEmpty(sValue) ? (object)System.DBNull.Value : sValue;
			if (!di.Commit())
				return false;
			if (m_bAudit)
				m_App.AuditRecord("ITEM", sItemKey, App.AuditType.AU_GALTANIA, string.Empty, Dorneno.DornenoApp.Db.Index.PK, "Changed " + sField + " (workflow " + sWorkflowKey + ", step " + sLinkInstanceKey + ")", false);
			return true;
		}
	}
}

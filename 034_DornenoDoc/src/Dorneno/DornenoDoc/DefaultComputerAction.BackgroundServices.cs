using System;
using System.Data;
using System.Diagnostics;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Actions that the system (not a user at a screen) carries out on items.
	/// </summary>
	public partial class DefaultComputerAction
	{
		private readonly App m_App;
		private readonly bool m_bAudit;

		/// <param name="bAudit">write an audit record of each action</param>
		public DefaultComputerAction(App app, bool bAudit)
		{
			m_App = app;
			m_bAudit = bAudit;
		}

		/// <summary>
		/// Creates an item of the type under the consumer (its primary parent), with the action as
		/// SUBJECT1, links it to the related items (keys separated by ',' or ';'), and starts the
		/// workflow of that name (a WORKFLOW item with that TITLE): a WFLINKINSTANCE item below
		/// the new item, linked to the workflow. False (and nothing created) when the workflow or
		/// the consumer is not there.
		/// </summary>
		public bool CreateItemAndStartWorkflow(string sItemType, string sConsumer, string sAction, string sRelKeys, string sWorkflowName)
		{
			DataTable dtWorkflow = m_App.DataConn.SqlParamQuery("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY = 'WORKFLOW' AND TITLE = @p0 AND ITEM_DELETED IS NULL", sWorkflowName ?? "");
			if (dtWorkflow.Rows.Count == 0 || m_App.Item.GetItemType(sConsumer).Length == 0)
			{
				Trace.WriteLine("CreateItemAndStartWorkflow: no workflow '" + sWorkflowName + "' or no consumer " + sConsumer, "WARNING");
				return false;
			}
			string sWorkflowKey = DornenoGlobal.ConvertNullAndTrim(dtWorkflow.Rows[0][0]);

			IGaltaNia diItem = GaltaNia.GaltaNia.GetIGaltaNiaFromType(sItemType);
			diItem.Application = m_App;
			if (!diItem.NewItem(sConsumer, sItemType))
				return false;
			diItem.ItemDataRow["SUBJECT1"] = sAction ?? "";
			diItem.Commit();
			foreach (string sRelKey in (sRelKeys ?? "").Split(new char[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
				diItem.LinkItemByKey(sRelKey.Trim(), string.Empty, false, string.Empty);

			IGaltaNia diInstance = GaltaNia.GaltaNia.GetIGaltaNiaFromType("WFLINKINSTANCE");
			diInstance.Application = m_App;
			if (!diInstance.NewItem(diItem.ItemKey, "WFLINKINSTANCE"))
				return false;
			diInstance.ItemDataRow["TITLE"] = sWorkflowName;
			diInstance.ItemDataRow["SUBJECT1"] = sAction ?? "";
			diInstance.Commit();
			if (!diInstance.LinkItemByKey(sWorkflowKey, "WORKFLOWWFLINKINSTANCE", false, "WORKFLOW"))
				return false;
			if (m_bAudit)
				m_App.AuditRecord("ITEM", diItem.ItemKey, App.AuditType.AU_GALTANIA, string.Empty, Dorneno.DornenoApp.Db.Index.PK, "Created " + sItemType + " and started workflow " + sWorkflowName, false);
			return true;
		}
	}
}

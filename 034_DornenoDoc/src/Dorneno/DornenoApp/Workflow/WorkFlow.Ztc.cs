using System.Data;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp.Workflow
{
	/// <summary>
	/// Workflow queries (App.WorkFlow). A workflow (WORKFLOW item) has its links (WORKFLOWLINK
	/// items) as primary children; a link's step action is SUBJECT1. A workflow on a case is a
	/// WORKFLOWINSTANCE under the workflow; its steps are WORKFLOWLINKINSTANCE items linked to the
	/// instance and to the link they carry out.
	/// </summary>
	public partial class WorkFlow
	{
		private readonly App m_App;

		internal WorkFlow(App app)
		{
			m_App = app;
		}

		/// <summary>
		/// The key of the workflow's link in which the case result is chosen: the first (by
		/// sequence) not deleted link whose action is the computer action ProcessResult; "" when
		/// the workflow has none.
		/// </summary>
		public string FindChooseResultLink(string sWorkflowKey)
		{
			if (string.IsNullOrEmpty(sWorkflowKey))
				return string.Empty;
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = @p0 AND ITEMTYPE_KEY = 'WORKFLOWLINK' AND ITEM_DELETED IS NULL " +
				"AND SUBJECT1 LIKE 'ProcessResult%' ORDER BY IT_SEQUENCE", sWorkflowKey);
			return (dt.Rows.Count > 0) ? DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][0]) : string.Empty;
		}
	}
}

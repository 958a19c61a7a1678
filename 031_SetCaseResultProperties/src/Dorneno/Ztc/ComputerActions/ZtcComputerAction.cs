using System.Web;
using Dorneno.DornenoApp;
using SetCaseResultProperties;

namespace Dorneno.Ztc.ComputerActions
{
    /// <summary>
    /// The ZTC computer action "ProcessResult" (a case gets the result chosen in its workflow: the
    /// result's description, retention type and term, selection list and objection date). The
    /// tool's own copy CopieComputerAction has the same constructor and ProcessResult and does the
    /// work; this class is that copy under the product's name.
    /// </summary>
    internal class ZtcComputerAction : CopieComputerAction
    {
        public ZtcComputerAction(App app)
            : base(app)
        {
        }

        /// <summary>
        /// CopieComputerAction.ProcessResult, run without the HTTP context that the caller made
        /// outside a web host: on Mono, with a current context that has no hosted application,
        /// every configuration read (XmlSerializer, the WCF client) fails in MapPath. The action
        /// uses HttpRuntime's cache only, which needs no context.
        /// </summary>
        public new bool ProcessResult(string sSourceItemKey, string sResultId, string sResultTableItemKey, string sOutgoingCaseDocumentBookKey, string sComputerActionLinkInstanceKey)
        {
            HttpContext.Current = null;
            return base.ProcessResult(sSourceItemKey, sResultId, sResultTableItemKey, sOutgoingCaseDocumentBookKey, sComputerActionLinkInstanceKey);
        }
    }
}

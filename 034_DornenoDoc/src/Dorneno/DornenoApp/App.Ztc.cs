using Dorneno.DornenoApp.Workflow;

namespace Dorneno.DornenoApp
{
	public partial class App
	{
		private WorkFlow m_WorkFlow = null;

		/// <summary>
		/// The workflow queries of the App.
		/// </summary>
		public WorkFlow WorkFlow
		{
			get { return m_WorkFlow ?? (m_WorkFlow = new WorkFlow(this)); }
		}
	}
}

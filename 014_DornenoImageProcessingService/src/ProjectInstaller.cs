/*
 * The installer class is found by the .NET install tooling through RunInstaller(true). It takes
 * the service name and description from the shared properties, so the installed service carries
 * the same names the running service reports.
 */
using System.ComponentModel;
using Dorneno.ServiceBase;

namespace Dorneno.ImageProcessingService
{
	[RunInstaller(true)]
	public class ProjectInstaller : BaseServiceInstaller
	{
		private System.ComponentModel.IContainer components;

		private string m_sServiceName = DornenoServiceProperties.ServiceName;

		protected override string ServiceName { get { return m_sServiceName; } set { m_sServiceName = value;} }
		protected override string ServiceDescription { get { return DornenoServiceProperties.LongServiceName; } }

		/// <summary>
		/// Releases the component container if it was created, then lets the base installer finish
		/// disposal.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Component Designer generated code
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
		}
		#endregion
	}
}

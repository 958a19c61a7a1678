/*
 * Registers a Dorneno service with the install framework. The constructor builds a process
 * installer that runs as LocalSystem and a service installer that starts automatically, then
 * copies the derived class's name and description into them. Before install and uninstall, a
 * servicename parameter from the install context replaces that name and the names are copied
 * again.
 */
using System.Collections;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Dorneno.ServiceBase
{
	/// <summary>
	/// Installs a Dorneno service (LocalSystem, started automatically) under ServiceName with
	/// ServiceDescription. installutil /servicename=&lt;name&gt; installs it under another name.
	/// </summary>
	public abstract class BaseServiceInstaller : Installer
	{
		private ServiceProcessInstaller m_spi;
		private ServiceInstaller m_si;

		protected abstract string ServiceName { get; set; }
		protected abstract string ServiceDescription { get; }

		protected BaseServiceInstaller()
		{
			m_spi = new ServiceProcessInstaller();
			m_spi.Account = ServiceAccount.LocalSystem;
			m_si = new ServiceInstaller();
			m_si.StartType = ServiceStartMode.Automatic;
			// This runs from the base constructor, so the derived ServiceName and
			// ServiceDescription overrides are read before the derived constructor body has run.
			SetNames();
			Installers.Add(m_spi);
			Installers.Add(m_si);
		}

		protected override void OnBeforeInstall(IDictionary savedState)
		{
			TakeServiceNameParameter();
			base.OnBeforeInstall(savedState);
		}

		protected override void OnBeforeUninstall(IDictionary savedState)
		{
			TakeServiceNameParameter();
			base.OnBeforeUninstall(savedState);
		}

		private void TakeServiceNameParameter()
		{
			if (Context != null && !string.IsNullOrEmpty(Context.Parameters["servicename"]))
			{
				ServiceName = Context.Parameters["servicename"];
				SetNames();
			}
		}

		private void SetNames()
		{
			m_si.ServiceName = ServiceName;
			m_si.DisplayName = ServiceName;
			m_si.Description = ServiceDescription;
		}
	}
}

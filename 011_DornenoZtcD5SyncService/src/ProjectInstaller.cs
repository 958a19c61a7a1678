/*
 * Gives the base installer the service name and description; RunInstaller(true) lets installation
 * tools find this class.
 */
using System.ComponentModel;

using Dorneno.ServiceBase;

namespace Dorneno.Ztc.D5SyncService {
  [RunInstaller(true)]
  public class ProjectInstaller : BaseServiceInstaller {
    protected override string ServiceName {
      get { return m_sServiceName; }
      set { m_sServiceName = value; }
    }

    protected override string ServiceDescription
    {
      get { return DornenoServiceProperties.LongServiceName; }
    }

    /// <summary>
    /// Starts as the shared short name; the overridable setter may replace it.
    /// </summary>
    private string m_sServiceName = DornenoServiceProperties.ServiceName;
  }
}

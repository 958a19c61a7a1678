/*
 * Holds the service's fixed settings as static read-only properties: short name, long description
 * and work interval. The installer reads the two names.
 */
namespace Dorneno.Ztc.D5SyncService {
  internal abstract class DornenoServiceProperties {
    #region Internal properties
    internal static string ServiceName {
        get
        {
            return "Ztc Sync Service";
        }
    }

    internal static string LongServiceName {
        get
        {
            return "Case Type Catalog synchronisation between Dorneno D5 and Zaaktypen.nl";
        }
    }

    internal static int WorkInterval {
      get { return 30 * 60; }
    }
    #endregion



    #region Protected constructor
    /// <summary>
    /// A protected constructor on an abstract class blocks instantiation, so only the static
    /// members are used.
    /// </summary>
    protected DornenoServiceProperties() {
      // No implementation; never called.
    }
    #endregion
  }
}

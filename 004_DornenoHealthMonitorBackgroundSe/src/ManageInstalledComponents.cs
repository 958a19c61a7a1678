using System;
using System.Collections.Generic;
using System.Linq;
using Dorneno.HealthMonitor.Common;
using Dorneno.HealthMonitor.Models;
using log4net;
using Oracle.DataAccess.Client;

namespace Dorneno.HealthMonitor.BackgroundService
{
    /// <summary>
    /// The process-wide list of detected component instances, which detection and customer lookup
    /// both read.
    /// </summary>
    public static class ManageInstalledComponents
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(ManageInstalledComponents));

        public static IList<InstalledComponentInstance> InstalledComponentInstances = new List<InstalledComponentInstance>();

        /// <summary>
        /// Add or remove an InstalledComponentInstance entry in/from the InstalledComponentInstances list.
        /// This way the list of InstalledComponentInstance elements in the InstalledComponentInstances list
        /// is kept up to date with what was detected
        /// </summary>
        /// <param name="component"></param>
        /// <param name="componentInfo"></param>
        public static void UpdateComponentInstanceInfo(Component component, ComponentInfo componentInfo)
        {
            // The pool name is passed as empty here, because it is taken from WebComponentInfo
            // below.
            InstalledComponentInstance compInstance = AddOrRemoveComponentInstance(component, componentInfo.Exists, string.Empty);
            // A removed instance is returned as well, so these updates also apply to an object no
            // longer in the list. Null means the component was neither listed nor detected.
            if (compInstance != null)
            {
                compInstance.Name = componentInfo.Name;
                compInstance.Version = componentInfo.Version;
                compInstance.InstalledDate = componentInfo.LastModified;
                compInstance.IsActive = componentInfo.Exists;
                compInstance.State = componentInfo.State;
                compInstance.Path = componentInfo.Path;

                //if Windows Web site info
                if (componentInfo is WebComponentInfo)
                    compInstance.ApplicationPoolName = ((WebComponentInfo)componentInfo).ApplicationPoolName;
            }
        }

        /// <summary>
        /// Instances are identified by ProcessName together with component Id. Returns the
        /// existing, newly added or just removed instance, or null.
        /// </summary>
        public static InstalledComponentInstance AddOrRemoveComponentInstance(Component component, bool detected, string applicationPoolName)
        {
            // a component instance with the specified component Id
            InstalledComponentInstance compInstance = InstalledComponentInstances.FirstOrDefault(x => x.ProcessName == component.ProcessName && x.ComponentId == component.Id);
            if (compInstance == null && detected)
            {
                compInstance = InstalledComponentInstance.CreateFromComponent(component);
                compInstance.IsActive = true;
                compInstance.ApplicationPoolName = applicationPoolName;

                // detected but not listed in InstalledComponentInstances so add
                InstalledComponentInstances.Add(compInstance);
            }
            else if (compInstance != null && !detected)
                // was active but no longer detected so remove
                InstalledComponentInstances.Remove(compInstance);

            return compInstance;
        }
    }
}

/*
 * Detects which of the server's configured products and their components are installed on this
 * machine, records them in the shared ManageInstalledComponents list, and sends the results to the
 * web API. The product catalogue is downloaded once in the constructor. Each DoWork run then
 * checks every component as a Windows service or as an IIS application, builds one product
 * instance per product, saves them, and copies the identifiers returned by the server back onto
 * the shared component list. A Windows component whose assembly is the KCS deployment service also
 * makes the executables listed in that service's config file be registered as extra components and
 * checked against running processes. Category groups for custom performance counters are then
 * added for each saved product instance.
 */
using Dorneno.HealthMonitor.Common;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Principal;
using Microsoft.Web.Administration;
using Models = Dorneno.HealthMonitor.Models;
using System.Xml;

namespace Dorneno.HealthMonitor.BackgroundService
{
    public class DetectProductsAndComponents : ContinuousBackgroundProcess
    {
        private readonly static ILog _logger = LogManager.GetLogger(typeof(DetectProductsAndComponents));

        /// <summary>
        /// Filled once by the constructor and never reloaded here. When it is null or empty, every
        /// DoWork run does nothing.
        /// </summary>
        public IList<Models.Product> Products = null;

        /// <summary>
        /// Compared case-sensitively with a component's AssemblyName, and also used to build the
        /// deployment service's config file name.
        /// </summary>
        private const string KCSDeploymentService = "Dorneno.Kcs.Deployment.Service.exe";

        /// <summary>
        /// Lowercase process names that DetectWindowsProcesses skips before it reads their main
        /// module. Each process name is lowercased before the check, so entries must stay
        /// lowercase.
        /// </summary>
        private static List<string> _processesToIgnore = new List<string>() { "smss", "services", "csrss", "audiodg", "wininit", "system", "idle" };

        /// <summary>
        /// Opened once per instance and reused on every run. DetectWebComponent reads sites,
        /// applications and application pool states from it.
        /// </summary>
        private ServerManager server = ServerManager.OpenRemote(Environment.MachineName.ToLower());

        public DetectProductsAndComponents()
        {
            // 60 is passed as the fallback value for the registry setting.
            Interval = RegistryHelper.TryGetRegistrySetting("DetectProductsInterval", 60);
            _logger.Info("Downloading product list from server.");
            // Blocks until the download finishes. This call has no try block, so a failure leaves
            // the constructor with an exception, while the server-name lookup below only logs its
            // errors.
            Products = WebAPIController.DownloadProducts().Result;
            GetServerName();
        }

        private void GetServerName()
        {
            try
            {
                // A failure is logged and leaves CommonGlobal.ServerName as it was.
                CommonGlobal.ServerName = WebAPIController.GetServerName(CommonGlobal.ServerId).Result;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
        }

        public override void DoWork()
        {
            _logger.Info("Start detecting installed products and components....");
            StartDetectProducts();
        }

        private void StartDetectProducts()
        {
            try
            {
                // With no products, nothing is saved and the shared lists are not touched.
                if (Products != null && Products.Any())
                {
                    IList<Models.ProductInstance> productInstances = new List<Models.ProductInstance>();
                    Models.ProductInstance productInstance = null;
                    string productVersion = string.Empty;
                    foreach (var product in Products)
                    {
                        productInstance = new Models.ProductInstance();
                        productInstance.Description = product.Name;
                        productInstance.ProductId = product.Id;
                        productInstance.ServerId = CommonGlobal.ServerId;
                        // This call must run before the query on the next line. It adds or updates
                        // this product's entries in
                        // ManageInstalledComponents.InstalledComponentInstances, which that line
                        // reads back by ProductId. It also resets productVersion, so a product
                        // with no found component gets an empty version.
                        DetectAllInstalledComponents(product, out productVersion);
                        productInstance.ComponentInstances = ManageInstalledComponents.InstalledComponentInstances.Where(c => c.ProductId == product.Id)
                                                                            .Cast<Models.ComponentInstance>().ToList();
                        productInstance.Version = productVersion;
                        // A product with no component instances is inactive, because Any over an
                        // empty list is false.
                        productInstance.IsActive = productInstance.ComponentInstances.Any(c => c.IsActive);

                        productInstances.Add(productInstance);
                    }

                    //Save product instance, component instances
                    var updatedproductInstances = WebAPIController.SaveProductInstances(productInstances).Result;
                    // Both steps use the instances returned by the server rather than the ones
                    // built above, because only the returned ones carry the server-assigned Id
                    // values.
                    UpdateComponentList(updatedproductInstances);
                    AddOrUpdateCategoryGroups(updatedproductInstances);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
        }

        /// <summary>
        /// Registers one category group per saved product instance and per name in the product's
        /// pipe-separated CategoryGroup value. For example, "Web|Sql" yields the groups Web and Sql
        /// for that instance. A name and instance pair already in
        /// MonitorCustomPerformanceCounters.CategoryGroups is kept as is, so repeated runs add no
        /// duplicates.
        /// </summary>
        private void AddOrUpdateCategoryGroups(IList<Models.ProductInstance> ProductInstances)
        {
            try
            {
                string[] categoryNames;
                CategoryGroup categoryGroup = null;
                foreach (var productInstance in ProductInstances)
                {
                    var product = Products.Where(p => p.Id == productInstance.ProductId).FirstOrDefault();
                    if (product != null && !string.IsNullOrEmpty(product.CategoryGroup))
                    {
                        categoryNames = product.CategoryGroup.Split('|');
                        foreach (var categoryName in categoryNames)
                        {
                            categoryGroup = MonitorCustomPerformanceCounters.CategoryGroups.Where(x => x.CategoryName == categoryName && x.ProductInstanceId == productInstance.Id)
                                                                .FirstOrDefault();
                            if (categoryGroup == null)
                            {
                                categoryGroup = new CategoryGroup();
                                categoryGroup.CategoryName = categoryName;
                                categoryGroup.ProductInstanceId = productInstance.Id;
                                MonitorCustomPerformanceCounters.CategoryGroups.Add(categoryGroup);
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
        }

        /// <summary>
        /// Copies the server-assigned Id and ProductInstanceId onto each shared installed entry
        /// whose ComponentId matches a component of a saved product instance. Every entry with that
        /// ComponentId gets the same values, including the KCS entries created with the deployment
        /// service's ComponentId. If two product instances hold the same ComponentId, the later one
        /// wins.
        /// </summary>
        private void UpdateComponentList(IList<Models.ProductInstance> ProductInstances)
        {
            try
            {
                foreach (var productInstance in ProductInstances)
                {
                    ManageInstalledComponents.InstalledComponentInstances.ToList().ForEach(x =>
                    {
                        // Update the component instance id and product instance id for each installed component instance.
                        var component = productInstance.ComponentInstances.FirstOrDefault(p => p.ComponentId == x.ComponentId);
                        if (component != null)
                        {
                            x.ProductInstanceId = component.ProductInstanceId;
                            x.Id = component.Id;
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
        }

        /// <summary>
        /// Checks each component of the product and passes the result to
        /// ManageInstalledComponents.UpdateComponentInstanceInfo. A type that is neither Windows
        /// nor IIS passes null. Type names are compared with the enum names ignoring case. An
        /// exception stops the remaining components of this product; it is logged, and
        /// productVersion keeps what it had.
        /// </summary>
        public void DetectAllInstalledComponents(Models.Product product, out string productVersion)
        {
            productVersion = string.Empty;
            try
            {
                if (product != null && product.Components != null)
                {
                    ComponentInfo info;
                    foreach (var component in product.Components)
                    {
                        info = null;
                        if (component.Type.Equals(Models.Component.ComponentType.Windows.ToString(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            info = DetectWindowsComponent(component);
                        }
                        else if (component.Type.Equals(Models.Component.ComponentType.IIS.ToString(), StringComparison.InvariantCultureIgnoreCase))
                        {
                            info = DetectWebComponent(component);
                        }

                        ManageInstalledComponents.UpdateComponentInstanceInfo(component, info);
                        // The product takes the version of its first component that was found.
                        if (info != null && info.Exists && string.IsNullOrEmpty(productVersion))
                            productVersion = info.Version;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
        }

        /// <summary>
        /// Walks every site, application and virtual directory until it finds an application whose
        /// last path segment equals the component's ProcessName, ignoring case, and whose assembly
        /// file under the directory's physical path exists. For an application path "/Shop/Api" the
        /// segment is "Api"; a root application "/" gives an empty segment and is skipped. The
        /// returned info is never null: without a match Exists stays false. A match whose file is
        /// missing still leaves its Path set while the search goes on.
        /// </summary>
        private WebComponentInfo DetectWebComponent(Models.Component component)
        {
            var sites = server.Sites;
            string processName = string.Empty;
            WebComponentInfo info = new WebComponentInfo(component.Name);
            bool processFound = false;
            try
            {
                foreach (Site site in sites)
                {

                    var applications = site.Applications;
                    foreach (Application application in applications)
                    {
                        foreach (var item in application.VirtualDirectories)
                        {
                            VirtualDirectory vdir = (VirtualDirectory)item;
                            if (vdir != null && vdir.ChildElements.Count() == 0) // Check whether it is a virtual folder or real folder
                            {
                                //get the process name for selected application
                                processName = application.Path.IndexOf('/') >= 0 ? application.Path.Substring(application.Path.LastIndexOf('/') + 1) : application.Path;
                                if (!string.IsNullOrEmpty(processName) && string.Compare(processName, component.ProcessName, true) == 0)
                                {
                                    //get the file version date and file version for selected application
                                    info.Path = CommonGlobal.GetAssemblyPathForIISApps(vdir.PhysicalPath, component.AssemblyName);
                                    if (File.Exists(info.Path))
                                    {
                                        info.Version = FileVersionInfo.GetVersionInfo(info.Path).FileVersion;
                                        info.LastModified = File.GetLastWriteTime(info.Path);
                                        info.ApplicationPoolName = application.ApplicationPoolName;
                                        // A pool state of Started becomes Running; any other state
                                        // keeps the name the pool reports.
                                        info.State = Convert.ToString(server.ApplicationPools[info.ApplicationPoolName].State);
                                        if (string.Compare(info.State, "Started", true) == 0)
                                            info.State = Models.ComponentInstance.ComponentState.Running.ToString();
                                        info.Exists = true;
                                        processFound = true;
                                        // processFound lets the two outer loops stop as well once
                                        // a match is recorded.
                                        break;
                                    }
                                }
                            }
                        }

                        if (processFound)
                        {
                            break;
                        }
                    }

                    if (processFound)
                    {
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
            return info;
        }

        private WindowsServiceInfo DetectWindowsComponent(Models.Component component)
        {
            WindowsServiceInfo info = WindowsServiceHelper.GetServiceInfo(component.ProcessName, component.AssemblyName, true);

            // If the KCS deployment service is detected, go get the KCS processes
            if (component.AssemblyName == KCSDeploymentService && !string.IsNullOrEmpty(info.Path))
                DetectKCSComponents(component, info.Path);

            return info;
        }

        /// <summary>
        /// Registers each executable listed in the deployment service's config as an installed
        /// component under the deployment service's ProductId and ComponentId, then sets its State
        /// from the running processes. An existing entry is found by ProcessName, ignoring case. A
        /// new entry takes its Name from the file name, so "D:\Apps\Worker.exe" becomes "Worker".
        /// IsActive, Version and InstalledDate are set only when the entry is created, while State
        /// is recomputed on every run.
        /// </summary>
        private void DetectKCSComponents(Models.Component kcsDeploymentServiceComponent, string deploymentServicePath)
        {
            // The config file is looked up in the folder of the deployment service executable.
            string deploymentServiceFolder = Path.GetDirectoryName(deploymentServicePath);
            string[] kcsApplications = GetDeployedKCSApplications(deploymentServiceFolder);
            // Full paths of the listed executables that are running. Several running copies give
            // duplicates, which do not change the Contains check below.
            var activeKcsProcesses = DetectWindowsProcesses(kcsApplications);

            foreach (var kcsApplication in kcsApplications)
            {
                var component = ManageInstalledComponents.InstalledComponentInstances
                    .FirstOrDefault(c => !string.IsNullOrEmpty(c.ProcessName) && c.ProcessName.Equals(kcsApplication, StringComparison.InvariantCultureIgnoreCase));

                if (component == null)
                {
                    component = new InstalledComponentInstance();
                    component.ProductId = kcsDeploymentServiceComponent.ProductId;
                    component.ComponentId = kcsDeploymentServiceComponent.Id;
                    component.Name = Path.GetFileNameWithoutExtension(kcsApplication);
                    component.ProcessName = kcsApplication;
                    component.IsActive = File.Exists(kcsApplication);
                    if (component.IsActive)
                    {
                        component.Version = FileVersionInfo.GetVersionInfo(kcsApplication).FileVersion;
                        component.InstalledDate = File.GetLastWriteTime(kcsApplication);
                    }
                    else
                    {
                        _logger.WarnFormat("KCS component '{0}' exists in deployment configuration but was not found at the location '{1}'.",
                            component.Name,
                            component.ProcessName);
                    }
                    ManageInstalledComponents.InstalledComponentInstances.Add(component);
                }

                // Comparison ignores case, matching the InvariantCultureIgnoreCase process match.
                component.State = activeKcsProcesses.Contains(kcsApplication, StringComparer.InvariantCultureIgnoreCase)
                    ? Models.ComponentInstance.ComponentState.Running.ToString()
                    : Models.ComponentInstance.ComponentState.Stopped.ToString();

                _logger.DebugFormat("Detected state for KCS component {0} : IsActive : {1} , State : {2}",
                    component.Name,
                    component.IsActive,
                    component.State);
            }
        }

        /// <summary>
        /// Reads the ExecutablePaths entry from the appSettings of the deployment service's config
        /// file and splits it on '|'. A missing file or key gives an empty array. Setting
        /// XmlResolver to null stops the document from resolving external resources while loading.
        /// Load errors propagate up to DetectAllInstalledComponents, which logs them.
        /// </summary>
        private string[] GetDeployedKCSApplications(string deploymentServiceFolder)
        {
            string deploymentServiceConfigPath = Path.Combine(deploymentServiceFolder, KCSDeploymentService + ".config");
            string[] kcsApplications = new string[0];
            if (File.Exists(deploymentServiceConfigPath))
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(deploymentServiceConfigPath);
                var nodeAppSettings = doc.SelectSingleNode("configuration/appSettings/add[@key='ExecutablePaths']");
                if (nodeAppSettings != null)
                {
                    kcsApplications = nodeAppSettings.Attributes["value"].Value.Split('|');
                }
            }

            return kcsApplications;
        }

        /// <summary>
        /// Returns the main module file names of running processes that equal one of the given
        /// paths, ignoring case. Each Process object is disposed after its check. Processes on the
        /// ignore list are skipped before MainModule is read. Any other failure to read a process
        /// is logged as a warning, and that process is skipped.
        /// </summary>
        private List<string> DetectWindowsProcesses(string[] applicationsToCheck)
        {
            var processes = Process.GetProcesses();
            List<string> list = new List<string>();
            foreach (Process process in processes)
            {
                using (process)
                {
                    try
                    {
                        // Check whether the process should be ignored
                        if (_processesToIgnore.Contains(process.ProcessName.ToLower())) continue;

                        var processFileName = process.MainModule.FileName;
                        if (applicationsToCheck.Any(a => a.Equals(processFileName, StringComparison.InvariantCultureIgnoreCase)))
                            list.Add(processFileName);
                    }
                    catch (InvalidOperationException)
                    {
                        //If a process has exited, the accessing 'MainModule' property raises the exception 'InvalidOperationException'. Ignoring this by design.
                        //GetProcesses method can return a process that is already terminated.
                    }
                    catch (Exception ex)
                    {
                        _logger.WarnFormat("Unable to retrieve process information for process: {0}. Details: {1}", process.ProcessName, ex.Message);
                    }
                }
            }

            return list;
        }
    }
}

/*
 * Samples CPU and private working-set memory for each registered web application and Windows
 * service component on every scheduled run, and sends averaged values to the Web API about every
 * five minutes. DoWork first checks whether enough samples have built up, saving and clearing them
 * if so, and then takes this tick's samples. Web components are matched to IIS worker processes
 * through their application pool, and services through their process id. Both passes add into one
 * shared list keyed by component instance id, so a component's total is the sum over all its
 * processes and all ticks since the last save. Each counter read pauses half a second, so a tick
 * takes about one second per matched process.
 */
using Dorneno.HealthMonitor.Common;
using Dorneno.HealthMonitor.Models;
using log4net;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using Microsoft.Web.Administration;

namespace Dorneno.HealthMonitor.BackgroundService
{
    public class MonitorPerformanceCounters : ContinuousBackgroundProcess
    {
        #region Local Variables
        private static readonly ILog _logger = LogManager.GetLogger(typeof(MonitorPerformanceCounters));

        /// <summary>
        /// One accumulator per component: the two totals grow by one sample per matched process per
        /// tick and are divided by SavingIterationValue when saved.
        /// </summary>
        class PerformanceCounterElements
        {
            public Guid ComponentInstanceId { get; set; }
            public Guid ProductInstanceId { get; set; }

            public float CPUTotalUsageValue { get; set; }
            public float MemoryTotalUsageValue { get; set; }
        }

        /// <summary>
        /// Scratch value for SaveCounterList only; it holds the last computed average and is zeroed
        /// after each save.
        /// </summary>
        float CPUUsage = 0;

        #endregion

        #region Constructor
        public MonitorPerformanceCounters()
        {
            //Reading interval time, which we need to set for monitoring performace counter time value (For saving one record value for 5 minutes interval)
            Interval = RegistryHelper.TryGetRegistrySetting("ProcessCountersInterval", 60);
            // Number of ticks per saved record: with the default 60 second interval this is 300 /
            // 60 = 5, so five samples are averaged into one record.
            SavingIterationValue = (int)(300 / Interval);
        }
        #endregion

        #region Overridden Members

        public override void DoWork()
        {
            // While no components are registered nothing is sampled or saved, and IterationCount
            // does not advance.
            if (ManageInstalledComponents.InstalledComponentInstances != null && ManageInstalledComponents.InstalledComponentInstances.Any())
            {
                _logger.InfoFormat("Monitor performance counters executed on server with Serverid : {0}", CommonGlobal.ServerId);

                //Save Counter value on database after 5 minutes interval
                if (IterationCount == SavingIterationValue)
                {
                    //Method to save counter list in database
                    SaveCounterList();
                    // The save runs before this tick's sampling, so with five ticks per save the
                    // sixth call sends the samples from ticks one to five and then starts a fresh
                    // set. SaveCounterList catches its own errors, so the samples are cleared here
                    // even when the save failed.
                    IterationCount = 0;
                    CPUUsage = MemoryUsage = 0;
                    PerformanceCounteritems.Clear();
                }

                //Monitor performance counters for Web components
                MonitorWebComponentsPerformanceCounter();

                //Monitor performance counters for Windows components
                MonitorWindowComponentsPerformanceCounter();

                //For preparing counter value to save in database after 5 minutes interval
                IterationCount++;
            }
        }
        #endregion

        #region Local Methods

        private ServerManager server = ServerManager.OpenRemote(Environment.MachineName.ToLower());

        /// <summary>
        /// Refilled on every web pass with the worker processes running at that moment.
        /// </summary>
        private Process[] processCollection = null;

        /// <summary>
        /// Ticks sampled since the last save; DoWork compares it with SavingIterationValue.
        /// </summary>
        private int IterationCount = 0;
        private int SavingIterationValue = 1;

        private float MemoryUsage = 0;

        /// <summary>
        /// Monitor performance counters for all the Web components running on that server
        /// </summary>
        private void MonitorWebComponentsPerformanceCounter()
        {
            string instanceName = string.Empty;
            string commandLine = string.Empty;
            // Worker processes are found by image name; if none are running, the web pass does
            // nothing this tick.
            processCollection = Process.GetProcessesByName("W3WP");
            try
            {
                if (processCollection.Count() > 0)
                {
                    _logger.Info("Monitoring web component performance counters...");
                    //Iterate each installed components which are being registered into health monitoring
                    foreach (InstalledComponentInstance installedComponentInstance in ManageInstalledComponents.InstalledComponentInstances)
                    {
                        // This type match is case sensitive, while the Windows service pass
                        // ignores case.
                        if (string.Compare(installedComponentInstance.Type, Component.ComponentType.WebApplication.ToString()) == 0)
                        {
                            //Iterating each worker process to find the ones running the application pool of the component.
                            foreach (System.Diagnostics.Process process in processCollection)
                            {
                                #region Get based on virtual app name
                                // Process does not expose the command line, so WMI is asked for it
                                // by process id.
                                ObjectQuery wmiQuery = new ObjectQuery("Select CommandLine from Win32_Process Where ProcessID = '" + process.Id + "'");
                                using (ManagementObjectSearcher searchProcedure = new ManagementObjectSearcher(wmiQuery))
                                {
                                    ManagementObjectCollection queryCollection = searchProcedure.Get();
                                    foreach (ManagementObject proces in queryCollection)
                                    {
                                        // If WMI returns a null command line this throws, and the
                                        // outer catch ends the whole web pass for this tick while
                                        // keeping entries already added.
                                        commandLine = proces["CommandLine"].ToString();

                                        // Matches the quoted pool name given after the -ap
                                        // argument of the worker command line.
                                        if (commandLine.Contains("-ap \"" + installedComponentInstance.ApplicationPoolName + "\""))
                                        {
                                            // Several worker processes can match one pool; each
                                            // adds its own readings to the same component entry.
                                            instanceName = GetProcessInstanceName(Convert.ToInt32(process.Id));

                                #endregion

                                            // An empty name means the process id was not found
                                            // among the Process counter instances, so no sample is
                                            // taken for it.
                                            if (!string.IsNullOrEmpty(instanceName))
                                            {
                                                // Looks up this component's running totals; the
                                                // first matching process since the last save creates
                                                // a new entry instead.
                                                int index = PerformanceCounteritems.FindIndex(item => item.ComponentInstanceId == installedComponentInstance.Id);
                                                if (index > -1)
                                                {
                                                    PerformanceCounteritems[index].CPUTotalUsageValue = PerformanceCounteritems[index].CPUTotalUsageValue + GetProcessCPUUsage(instanceName);
                                                    PerformanceCounteritems[index].MemoryTotalUsageValue = PerformanceCounteritems[index].MemoryTotalUsageValue + GetProcessMemoryUsage(instanceName);
                                                }
                                                else
                                                {
                                                    // The entry starts with this sample, so it already
                                                    // counts one tick of data.
                                                    PerformanceCounteritems.Add(new PerformanceCounterElements()
                                                    {
                                                        ProductInstanceId = installedComponentInstance.ProductInstanceId,
                                                        ComponentInstanceId = installedComponentInstance.Id,
                                                        CPUTotalUsageValue = GetProcessCPUUsage(instanceName),
                                                        MemoryTotalUsageValue = GetProcessMemoryUsage(instanceName)
                                                    });
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Monitor performance counters for all the Windows services/tasks running on that server
        /// </summary>
        private void MonitorWindowComponentsPerformanceCounter()
        {
            string instanceName = string.Empty;
            try
            {
                //Iterate each installed components which are being registered into health monitoring
                foreach (InstalledComponentInstance installedComponentInstance in ManageInstalledComponents.InstalledComponentInstances)
                {
                    if (string.Compare(installedComponentInstance.Type, Component.ComponentType.WindowsService.ToString(), true) == 0)
                    {
                        // The service is located by its process name and assembly name; its State
                        // and ProcessId drive the sampling below.
                        var currentService = WindowsServiceHelper.GetServiceInfo(installedComponentInstance.ProcessName, installedComponentInstance.AssemblyName, false);

                        int processId = -1;
                        // Only running services are sampled; a tick where the service is not
                        // running adds nothing, which lowers its average because the sum is still
                        // divided by the full tick count.
                        if (string.Compare(currentService.State, ComponentInstance.ComponentState.Running.ToString(), true) == 0)
                        {
                            processId = currentService.ProcessId;

                            // The service's process id is mapped to a counter instance name in the
                            // same way as for web workers.
                            instanceName = GetProcessInstanceName(processId);

                            if (!string.IsNullOrEmpty(instanceName))
                            {
                                int index = PerformanceCounteritems.FindIndex(item => item.ComponentInstanceId == installedComponentInstance.Id);
                                if (index > -1)
                                {
                                    PerformanceCounteritems[index].CPUTotalUsageValue = PerformanceCounteritems[index].CPUTotalUsageValue + GetProcessCPUUsage(instanceName);
                                    PerformanceCounteritems[index].MemoryTotalUsageValue = PerformanceCounteritems[index].MemoryTotalUsageValue + GetProcessMemoryUsage(instanceName);
                                }
                                else
                                {
                                    PerformanceCounteritems.Add(new PerformanceCounterElements()
                                    {
                                        ProductInstanceId = installedComponentInstance.ProductInstanceId,
                                        ComponentInstanceId = installedComponentInstance.Id,
                                        CPUTotalUsageValue = GetProcessCPUUsage(instanceName),
                                        MemoryTotalUsageValue = GetProcessMemoryUsage(instanceName)
                                    });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops this pass for the remaining components in the current tick.
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// Shared by both sampling passes and SaveCounterList; holds one entry per component
        /// instance id and is emptied by DoWork after each save.
        /// </summary>
        private List<PerformanceCounterElements> PerformanceCounteritems = new List<PerformanceCounterElements>();

        /// <summary>
        /// Saving Performance counter value into database
        /// </summary>
        private void SaveCounterList()
        {
            try
            {
                IList<Counter> counterList = new List<Counter>();

                //Adding counter value for each component running on the server
                foreach (PerformanceCounterElements items in PerformanceCounteritems)
                {
                    // Average per tick: CPU sums of 20, 25, 30, 15 and 10 over five ticks give 100
                    // / 5 = 20.
                    CPUUsage = items.CPUTotalUsageValue / SavingIterationValue;
                    MemoryUsage = items.MemoryTotalUsageValue / SavingIterationValue;
                    // Each component yields two counters, named CPUUsage and MemoryUsage.
                    counterList.Add(AddNewCounterInList("CPUUsage", CPUUsage, items.ComponentInstanceId, items.ProductInstanceId));
                    counterList.Add(AddNewCounterInList("MemoryUsage", MemoryUsage, items.ComponentInstanceId, items.ProductInstanceId));
                }

                //Calling Web API to save the counter values.
                if (counterList.Count() > 0)
                {
                    // Wait blocks this worker thread until the Web API call finishes; a failed
                    // call surfaces as an exception caught below.
                    WebAPIController.SavePerformanceCounters(counterList).Wait();
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }
        }

        /// <summary>
        /// This method is to create counter instance for each counter.
        /// </summary>
        /// <param name="counterName"></param>
        /// <param name="counterValue"></param>
        /// <param name="componentInstanceId"></param>
        /// <param name="ProductInstanceId"></param>
        /// <returns></returns>
        private Counter AddNewCounterInList(string counterName, double counterValue, Guid componentInstanceId, Guid ProductInstanceId)
        {
            Counter objCounter = new Counter();

            try
            {
                // With an empty name the Counter is returned with none of its fields set.
                if (!string.IsNullOrEmpty(counterName))
                {
                    objCounter.CategoryName = "Process";
                    objCounter.Name = counterName;
                    // Rounded to two decimals, so 37.456 becomes 37.46.
                    objCounter.Value = Math.Round(counterValue, 2);
                    objCounter.ComponentInstanceId = componentInstanceId;
                    objCounter.ProductInstanceId = ProductInstanceId;
                    objCounter.ServerId = CommonGlobal.ServerId;
                    // The timestamp is the save time, not the time of any of the averaged samples.
                    objCounter.TimeStamp = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return objCounter;
        }


        private int GetProcessCPUUsage(string processName)
        {
            int counterValue = 0;
            PerformanceCounter cpuCounter = new PerformanceCounter();

            cpuCounter.CategoryName = "Process";
            cpuCounter.CounterName = "% Processor Time";
            cpuCounter.InstanceName = processName;

            try
            {
                // A rate counter needs two readings; the first call only sets the baseline, and
                // its value is overwritten below.
                counterValue = (int)cpuCounter.NextValue();

                System.Threading.Thread.Sleep(500);

                // The cast binds before the division, so the truncated reading is divided as an
                // integer: 150.7 on a 4-core machine gives 150 / 4 = 37. Dividing by the core
                // count scales the per-process value, which can exceed 100, to a share of total
                // CPU.
                counterValue = (int)cpuCounter.NextValue() / Environment.ProcessorCount;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return counterValue;
        }

        private float GetProcessMemoryUsage(string processName)
        {
            float counterValue = 0;
            PerformanceCounter memoryCounter = new PerformanceCounter();

            memoryCounter.CategoryName = "Process";
            memoryCounter.CounterName = "Working Set - Private";
            memoryCounter.InstanceName = processName;

            try
            {
                // This first reading only primes the counter; the value used is the one taken
                // after the pause.
                memoryCounter.NextValue();

                System.Threading.Thread.Sleep(500);

                // Bytes to KB with integer division: 52,428,800 gives 51,200. The value is
                // converted as a 64-bit integer, so values above Int32.MaxValue bytes are kept.
                counterValue = Convert.ToInt64(memoryCounter.NextValue()) / 1024;
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }

            return counterValue;
        }


        /// <summary>
        /// Get the instance name of the process 
        /// </summary>
        /// <param name="processId"></param>
        /// <returns></returns>
        private string GetProcessInstanceName(int processId)
        {
            PerformanceCounterCategory perfCounter = new PerformanceCounterCategory("Process");
            string instanceName = string.Empty;

            try
            {
                //get instance name
                string[] instances = perfCounter.GetInstanceNames();

                foreach (string instance in instances)
                {
                    using (PerformanceCounter countInstanceName = new PerformanceCounter("Process", "ID Process", instance, true))
                    {
                        // RawValue of the ID Process counter is the instance's process id, cast to
                        // int for the comparison.
                        int val = (int)countInstanceName.RawValue;
                        if (val == processId)
                        {
                            instanceName = instance;
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex);
            }


            return instanceName;
        }

        #endregion
    }
}

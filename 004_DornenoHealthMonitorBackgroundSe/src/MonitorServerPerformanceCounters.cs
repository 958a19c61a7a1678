/*
 * Samples disk time, CPU time and memory use as percentages on each run and adds them to running
 * totals. After a fixed number of runs it posts their averages as three "Processor" category
 * counters and clears the totals. The number of runs is 300 divided by the interval, so the
 * averages cover about five minutes. The totals and run count are static, so all instances of this
 * class add to the same sums.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Management;
using Dorneno.HealthMonitor.Common;
using Dorneno.HealthMonitor.Models;
using log4net;
using System.Diagnostics;
using System.Threading;

namespace Dorneno.HealthMonitor.BackgroundService
{
    public class MonitorServerPerformanceCounters : ContinuousBackgroundProcess
    {
        private static float Disksumvalue = 0;
        /// <summary>
        /// Starts at 1 so that the Nth call is the one that equals SavingIterationValue.
        /// </summary>
        private static int IterationCount = 1;
        private int SavingIterationValue = 1;
        static float CPUsumvalue;
        static float Memorysumvalue;

        public MonitorServerPerformanceCounters()
        {
            Interval = RegistryHelper.TryGetRegistrySetting("ServerCountersInterval", 60);
            // This uses integer division. The default of 60 gives 5 runs per post, and an interval
            // of 90 gives 3 runs, covering 270 seconds.
            SavingIterationValue = (300 / Interval);
        }

        public override void DoWork()
        {
            Logger.Info("Monitor Status and performance counter for server executed...");            
            DetectPerformanceCounters();          

        }

        private void DetectPerformanceCounters()
        {
            try
            {
                // Each getter catches its own errors and returns 0, so a failed sample adds 0 to
                // the total and pulls the average down.
                Disksumvalue += GetDiskMachineUsage();
                CPUsumvalue += GetMachineCPUUsage();
                Memorysumvalue += GetMachineMemoryUsage();
                // With 5 runs per post, calls 1 through 4 only add to the totals. Call 5 averages,
                // posts and sets the count to 0, and the increment below sets it back to 1.
                if (IterationCount == SavingIterationValue)
                {
                    Disksumvalue = (Disksumvalue / SavingIterationValue);
                    CPUsumvalue = (CPUsumvalue / SavingIterationValue);
                    Memorysumvalue = (Memorysumvalue / SavingIterationValue);

                    List<Counter> listOfCounter = new List<Counter>();
                    listOfCounter.Add(AddToCounterList(Disksumvalue, "DiskUsage"));
                    listOfCounter.Add(AddToCounterList(CPUsumvalue, "CPUUsage"));
                    listOfCounter.Add(AddToCounterList(Memorysumvalue, "MemoryUsage"));
                    if (listOfCounter.Count > 0)
                    {
                        WebAPIController.SavePerformanceCounters(listOfCounter).Wait();
                    }
                    IterationCount = 0;
                    Memorysumvalue = Disksumvalue = CPUsumvalue = 0;
                }
                // This runs after a post as well, which is why the reset above sets the count to 0
                // and not 1.
                IterationCount++;
            }
            catch (Exception objException)
            {
                Logger.Error(objException);
            }
        }

        private Counter AddToCounterList(double percentValueOfCounter, string counterType)
        {
            try
            {
                Counter objCounter = new Counter();
                objCounter.CategoryName = "Processor";
                objCounter.Name = counterType;
                objCounter.Value = Math.Round(percentValueOfCounter, 2);
                objCounter.ServerId = CommonGlobal.ServerId;
                objCounter.TimeStamp = DateTime.UtcNow;

                return objCounter;
            }
            catch (Exception objException)
            {
                Logger.Error(objException);
            }
            return null;
        }

        /// <summary>
        /// "% Processor Time" is a rate counter whose first NextValue reads 0. The second reading,
        /// taken 500 ms later, gives the real value. The int cast truncates, so 37.9 becomes 37.
        /// </summary>
        private float GetMachineCPUUsage()
        {            
            var counter = new PerformanceCounter();
            counter.CategoryName = "Processor";
            counter.CounterName = "% Processor Time";
            counter.InstanceName = "_Total";
            int cpuUsage = 0;
            try
            {
                cpuUsage = (int)counter.NextValue();
                System.Threading.Thread.Sleep(500);
                cpuUsage = (int)counter.NextValue();
            }
            catch (Exception objException)
            {
                Logger.Error(objException);
            }
            return cpuUsage;
        }

        private float GetDiskMachineUsage()
        {
            int diskUsage = 0;
            try
            {
                var perfomaceCounterCategory = new PerformanceCounterCategory("PhysicalDisk");
                List<string> instancenames = new List<string>(perfomaceCounterCategory.GetInstanceNames());
                // Takes the first physical-disk instance whose name begins with "0", the numbering
                // Windows gives the first disk.
                string instancename = instancenames.FirstOrDefault(i => i.StartsWith("0"));
                var counter = new PerformanceCounter("PhysicalDisk", "% Disk Time", instancename);
                diskUsage = (int) counter.NextValue();
                System.Threading.Thread.Sleep(500);
                diskUsage = (int) counter.NextValue();
            }
            catch (Exception objException)
            {
                Logger.Error(objException);
            }           
            return diskUsage;
        }
      
        private float GetMachineMemoryUsage()
        {
            int memoryUsage = 0;
            try
            {                
                // Win32_OperatingSystem reports FreePhysicalMemory and TotalVisibleMemorySize in
                // kilobytes. Only the first returned object is used.
                var wmi = new ManagementObjectSearcher("select * from Win32_OperatingSystem");
                var memoryValues = wmi.Get().Cast<ManagementObject>().Select(mo => new { FreePhysicalMemory = Double.Parse(mo["FreePhysicalMemory"].ToString()), TotalVisibleMemorySize = Double.Parse(mo["TotalVisibleMemorySize"].ToString()) }).FirstOrDefault();
                if (memoryValues != null)
                {                    
                    // Used memory as a percentage of total memory. For example, a total of
                    // 16,000,000 with 4,000,000 free gives 75. Convert.ToInt32 rounds to the
                    // nearest whole number, whereas the other getters truncate.
                    memoryUsage = Convert.ToInt32((((memoryValues.TotalVisibleMemorySize - memoryValues.FreePhysicalMemory) / memoryValues.TotalVisibleMemorySize) * 100));                                     
                }
            }
            catch (Exception objException)
            {
                Logger.Error(objException);
            }
            return memoryUsage;
        }
        private static readonly ILog Logger = LogManager.GetLogger(typeof(MonitorServerPerformanceCounters));

    }
}

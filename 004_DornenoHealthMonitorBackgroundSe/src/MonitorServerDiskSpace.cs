/*
 * Measures how full each fixed drive is and sends one percentage per drive to the web API. The
 * interval comes from the registry, defaulting to 900. Drives of other types are skipped, and
 * nothing is sent when no fixed drive is found. Any error in a run is logged and the run ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dorneno.HealthMonitor.Common;
using Dorneno.HealthMonitor.Models;
using log4net;

namespace Dorneno.HealthMonitor.BackgroundService
{
    public class MonitorServerDiskSpace : ContinuousBackgroundProcess
    {
        public MonitorServerDiskSpace()
        {
            Interval = RegistryHelper.TryGetRegistrySetting("ServerDiskSpaceCounterInterval", 900);
        }
        public override void DoWork()
        {
            DetectDiskUsage();
        }

        private void DetectDiskUsage()
        {
            try
            {
                List<Counter> listOfCounter = new List<Counter>();
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                foreach (var drive in allDrives)
                {
                    if (drive.DriveType == DriveType.Fixed)
                    {
                        var usedSpace = (drive.TotalSize - drive.TotalFreeSpace);
                        // Multiplying by 100.0 first keeps the division in floating point. For
                        // example, a 500 GB drive with 125 GB free is 375 GB used, which gives
                        // 75.0.
                        var diskUsage = (100.0 * usedSpace) / drive.TotalSize;
                        // Strips colons and backslashes from both ends, so a drive named "C:\" is
                        // reported under the name "C".
                        var counterType = drive.Name.ToUpper().Trim(':', '\\');
                        listOfCounter.Add(AddToCounterList(diskUsage, counterType));
                    }
                }
                if (listOfCounter.Count > 0)
                {
                    WebAPIController.SavePerformanceCounters(listOfCounter).Wait();
                }
            }
            catch (Exception objException)
            {
                Logger.Error(objException);
            }
        }

        /// <summary>
        /// Builds a "DiskSpace" record rounded to two decimals. It returns null only if building
        /// the record throws.
        /// </summary>
        private Counter AddToCounterList(double percentValueOfCounter, string counterType)
        {
            try
            {
                Counter objCounter = new Counter();
                objCounter.CategoryName = "DiskSpace";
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

        private static readonly ILog Logger = LogManager.GetLogger(typeof(MonitorServerDiskSpace));

    }
}

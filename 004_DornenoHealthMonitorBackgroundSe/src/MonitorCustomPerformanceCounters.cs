/*
 * Reads the Windows performance counters of each category listed in CategoryGroups and sends their
 * current values to the web API in one batch per run. On a group's first run, GetCounterList fills
 * its CounterValues with the counter names found in that category. Every DoWork then samples each
 * of those counters, writes the rounded value back into the group's dictionary, and turns it into
 * a Counter record. CategoryGroups is public and static, so every instance and any other code
 * share the same groups and their dictionaries. Errors are logged and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Dorneno.HealthMonitor.Common;
using Dorneno.HealthMonitor.Models;
using log4net;

namespace Dorneno.HealthMonitor.BackgroundService
{
    public class MonitorCustomPerformanceCounters : ContinuousBackgroundProcess
    {
        private IList<Counter> PerformanceCounters = null;
        /// <summary>
        /// Each group's CounterValues is null until it is discovered; after that its keys are the
        /// counter names sampled on every run.
        /// </summary>
        public static IList<CategoryGroup> CategoryGroups = new List<CategoryGroup>();
        private static readonly ILog Logger = LogManager.GetLogger(typeof(MonitorCustomPerformanceCounters));

        public MonitorCustomPerformanceCounters()
        {
            Interval = RegistryHelper.TryGetRegistrySetting("CustomCountersInterval", 300);
        }
        
        public override void DoWork()
        {
          
            try
            {                
                Logger.Info("Monitor custom performance counters....");
                GetCounterList();
                PerformanceCounters = new List<Counter>();
                foreach (var group in CategoryGroups)
                {
                    if (group.CounterValues != null)
                    {
                        // A copy of the pairs is iterated because the loop assigns new values into
                        // the same dictionary at each step.
                        foreach (var counterLabel in group.CounterValues.ToList())
                        {
                            // The counter is created with no instance name, so the category's
                            // default counter is read rather than a per-instance one.
                            var counter = new PerformanceCounter(group.CategoryName, counterLabel.Key);
                            // A fresh PerformanceCounter has no earlier sample, so rate counters
                            // read 0 on the first NextValue; a first sample is taken and the pause
                            // gives the second reading a short window to compare against.
                            counter.NextValue();
                            System.Threading.Thread.Sleep(100);
                            // Rounds to one decimal place, with halves going to the even digit, so
                            // 12.25 becomes 12.2.
                            group.CounterValues[counterLabel.Key] = Math.Round(counter.NextValue(), 1, MidpointRounding.ToEven);
                            PerformanceCounters.Add(AddNewCounterInList(group.CategoryName, counterLabel.Key, group.CounterValues[counterLabel.Key], group.ProductInstanceId));                    
                        }
                    }
                }
                // A batch is posted only when at least one counter was read. Wait blocks until the
                // save finishes, and a failed save reaches the catch below.
                if (PerformanceCounters.Count() > 0)
                    WebAPIController.SavePerformanceCounters(PerformanceCounters).Wait();
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }      
        }

        private void GetCounterList()
        {
            try
            {
                foreach (var categoryGroup in CategoryGroups)
                {
                    // Only groups not yet discovered are queried. The empty dictionary is assigned
                    // before the query, so if the query throws or finds nothing, the group stays
                    // non-null and empty and is not queried again.
                    if (categoryGroup.CounterValues == null)
                    {
                        categoryGroup.CounterValues = new Dictionary<string, double>();
                        // A category without instances is read through GetCounters(""), and one
                        // with instances yields the counters of every instance, flattened into one
                        // sequence.
                        var PerfomaceCounterCategoryList = PerformanceCounterCategory.GetCategories()
                            .Where(cat => cat.CategoryName == categoryGroup.CategoryName)
                            .Select(cat => (!cat.GetInstanceNames().Any()
                                ? cat.GetCounters("")
                                : cat.GetInstanceNames().Select(i => cat.GetCounters(i)).SelectMany(counter => counter)))
                            .SelectMany(counter => counter);
                        // These first readings only fill the dictionary. DoWork overwrites every
                        // value on its first pass.
                        var keyValuePair = PerfomaceCounterCategoryList.ToDictionary(counter => counter.CounterName,
                            counter => Convert.ToDouble(counter.NextValue()));
                        if (keyValuePair.Count() > 0)
                            categoryGroup.CounterValues = keyValuePair.ToDictionary(v => v.Key, v => v.Value);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// An empty or null counter name gives back a Counter with its default values, and that
        /// object is still added to the batch.
        /// </summary>
        private Counter AddNewCounterInList(string categoryName, string counterName, double counterValue, Guid productInstanceId)
        {
            Counter counter = new Counter();
            try
            {
                if (!string.IsNullOrEmpty(counterName))
                {
                    counter.CategoryName = categoryName;
                    counter.Name = counterName;
                    counter.Value = counterValue;
                    counter.ProductInstanceId = productInstanceId;
                    counter.ServerId = CommonGlobal.ServerId;
                    counter.TimeStamp = DateTime.UtcNow;
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            return counter;
        }

    }
}

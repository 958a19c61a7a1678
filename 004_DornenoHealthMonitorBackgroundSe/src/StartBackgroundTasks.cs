using Dorneno.HealthMonitorService.Common;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Dorneno.HealthMonitor.BackgroundService
{
    /// <summary>
    /// Finds every ContinuousBackgroundProcess subclass, creates one instance of each, and runs
    /// each on its own thread.
    /// </summary>
    public class StartBackgroundTasks
    {
        #region Local Variables

        private static readonly ILog _logger = LogManager.GetLogger(typeof(StartBackgroundTasks));

        /// <summary>
        /// list for holding scheduled tasks.
        /// </summary>
        IList<ContinuousBackgroundProcess> _continuousTasks = new List<ContinuousBackgroundProcess>();

        /// <summary>
        /// this is to track of the current running processes. used when the service is stopped to gracefully terminating the threads.
        /// </summary>
        IList<ProcessorThreadHelper> _runningThreads = new List<ProcessorThreadHelper>();

        #endregion

        #region Public Methods

        /// <summary>
        /// Intialize background task method.
        /// </summary>
        public void Initialize()
        {
            InitializeContinuousTasks();
        }

        public void StartContinueBackgroundTasks()
        {
            // Initialize must run first. Calling this twice starts a second thread per task, and
            // Stop stops both.
            if (_continuousTasks.Any())
            {
                foreach (ContinuousBackgroundProcess task in _continuousTasks)
                {
                    // Each thread calls DoWork every task.Interval; the interval is read once
                    // here, after the task's constructor has set it.
                    ProcessorThreadHelper thread = new ProcessorThreadHelper(task.Interval, task.DoWork, ex => _logger.Error(ex));
                    // register a thread with the server class so the service
                    // can gracefully clean up with the threads when the service is stopped
                    _runningThreads.Add(thread);
                    thread.Start();
                }
            }
        }

        /// <summary>
        /// Iterates the assembly looking for classes which inherit from the continuous process
        /// and each task gets added into the list.
        /// </summary>
        /// <returns></returns>
        private bool InitializeContinuousTasks()
        {
            bool success = true;
            try
            {
                // Only the assembly that defines ContinuousBackgroundProcess is searched.
                Assembly processAssembly = Assembly.GetAssembly(typeof(ContinuousBackgroundProcess));
                if (processAssembly != null)
                {
                    Type[] types = processAssembly.GetTypes();
                    if (types != null)
                    {
                        foreach (Type type in types)
                        {
                            // Only direct subclasses qualify, and each needs a public
                            // parameterless constructor. A type that fails to construct is logged
                            // and skipped, and the method then returns false.
                            if (type.BaseType == typeof(ContinuousBackgroundProcess))
                            {
                                try
                                {
                                    object backgroundTask = Activator.CreateInstance(type);
                                    _logger.InfoFormat("Backgroundtask '{0}' created", type.Name);
                                    _continuousTasks.Add(backgroundTask as ContinuousBackgroundProcess);
                                }
                                catch (Exception ex)
                                {
                                    _logger.Error(string.Format("Error activating backgroundtask. Details: {0}", ex.Message), ex);
                                    success = false;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // A discovery failure leaves success unchanged, so only activation failures give
                // false.
                _logger.Error(string.Format("Error in discovery of backgroundtasks. Details: {0}", ex.Message), ex);
            }
            return success;
        }

        /// <summary>
        /// gracefull termination of each thread that is monitoring and processed in the background
        /// </summary>
        internal void Stop()
        {
            foreach (ProcessorThreadHelper thread in _runningThreads)
            {
                thread.Stop();
            }
        }
        #endregion
    }
}

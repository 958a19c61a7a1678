using System.Threading;

namespace Dorneno.HealthMonitorService.Common
{
    /// <summary>
    /// Base class for threads
    /// </summary>
    public abstract class BaseProcessorThread : IProcessorThread
    {
        /// <summary>
        /// Flag to indicate if the thread is running
        /// </summary>
        protected bool IsRunning;

        /// <summary>
        /// The thread
        /// </summary>
        protected readonly Thread ServiceThread;

        /// <summary>
        /// The amount of time (in seconds) to idle between loops.
        /// </summary>
        protected readonly int PollingFrequencySeconds;

        /// <summary>
        /// Process method 
        /// </summary>
        protected abstract void Process();

        /// <summary>
        /// Creates a new instance of the <see cref="BaseProcessorThread"/>.
        /// </summary>
        /// <param name="pollingFrequencySeconds">Idle time between process loops</param>
        protected BaseProcessorThread(int pollingFrequencySeconds)
        {
            PollingFrequencySeconds = pollingFrequencySeconds;
            // A Thread cannot be restarted, so Start can be called only once per instance.
            ServiceThread = new Thread(Process);
        }
        /// <summary>
        /// reading lock object
        /// </summary>
        protected object lockObject = new object();

        /// <summary>
        /// Start the monitor thread
        /// </summary>
        public void Start()
        {
            // The flag is set before the thread starts, so Process sees true on its first loop
            // check.
            IsRunning = true;
            ServiceThread.Start();
        }

        /// <summary>
        /// Stop the monitor thread
        /// </summary>
        public void Stop()
        {
            // The flag is cleared before the pulse. A waiting loop wakes, re-checks the flag and
            // exits without sleeping out the interval.
            IsRunning = false;
            lock (lockObject)
            {
                // This wakes a Monitor.Wait in the processing loop that is waiting on the same
                // lock object.
                Monitor.PulseAll(lockObject);
            }
        }
    }
}

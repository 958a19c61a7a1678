using System;
using System.Threading;

namespace Dorneno.HealthMonitorService.Common
{
    /// <summary>
    /// To call the method in thread asynchronously.
    /// </summary>
    public class ProcessorThreadHelper : BaseProcessorThread
    {
        private readonly Action actionMethod;
        private readonly Action<Exception> exceptionMethod;

        /// <summary>
        /// For Initialize the here for method.
        /// </summary>
        /// <param name="pollingFrequencySeconds">Method executed wait-time in seconds.</param>
        /// <param name="actionMethod">Method calling thats executed asynchronously.</param>
        /// <param name="exceptionMethod">Method called if exception occured.</param>
        public ProcessorThreadHelper(int pollingFrequencySeconds, Action actionMethod, Action<Exception> exceptionMethod) : base(pollingFrequencySeconds)
        {
            this.actionMethod = actionMethod;
            this.exceptionMethod = exceptionMethod;
        }

        /// <summary>
        /// Call the method in thread.
        /// </summary>
        protected override void Process()
        {
            // The flag is checked only between runs, so a run already in progress finishes before
            // the loop exits.
            while (IsRunning)
            {
                try
                {
                    actionMethod();
                }
                catch (Exception ex)
                {
                    // Exceptions go to the callback and the loop keeps polling. An exception
                    // thrown by the callback itself would end the thread.
                    exceptionMethod(ex);
                }
                lock (lockObject)
                {
                    {
                        // The flag is re-checked under the lock Stop pulses on, so a Stop that
                        // lands between the action and the wait skips the wait.
                        if (IsRunning)
                        {
                            // The timeout is in milliseconds: 30 seconds gives 30000.
                            Monitor.Wait(lockObject, PollingFrequencySeconds * 1000);
                        }
                    }
                }
            }
        }
    }
}

namespace Dorneno.HealthMonitorService.Common
{
    /// <summary>
    /// Common interface for threads
    /// </summary>
    public interface IProcessorThread
    {
        /// <summary>
        /// Start the thread
        /// </summary>
        void Start();

        /// <summary>
        /// Stop the thread
        /// </summary>
        void Stop();
    }
}

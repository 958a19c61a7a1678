/*
 * Base for a repeating job: subclasses implement DoWork, and Interval gives the refresh period in
 * seconds.
 */
namespace Dorneno.HealthMonitor.BackgroundService
{
    public abstract class ContinuousBackgroundProcess
    {
        /// <summary>
        /// Refresh interval [seconds]
        /// </summary>
        public int Interval { get; set; }

        public abstract void DoWork();
    }
}

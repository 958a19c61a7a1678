/*
 * Runs audit log analysis as a recurring background task whenever the audit log monitor is
 * licensed. Each Work call first makes sure the aggregate table and the e-mail templates are
 * installed. It then opens one scheduler and asks it, in order, whether the long-term collector,
 * the short-term collector and the e-mail builder are due. The long-term pass turns aggregated
 * audit records into thresholds and writes them to the aggregate table. The short-term pass
 * generates reports, and the e-mail pass combines pending warnings and mails them. Each pass
 * reports progress to the scheduler as 0 when it starts and -1 when it ends.
 */
using System.Diagnostics;
using DornenoML = Dorneno.ML.LogCheck;

namespace Dorneno.BackgroundServices.ContinuousBackgroundServices
{
    public class AuditLogMonitor : DornenoContinuousBackgroundProcess
    {
        /// <summary>
        /// Set once setup has been attempted, so an unshared service installs the table and
        /// templates only on its first run.
        /// </summary>
        private bool m_bConfigDone = false;
        /// <summary>
        /// Directory returned by the template install; a null value means the install failed and
        /// the run stops there.
        /// </summary>
        private string m_sEmailTemplatesDirectory;

        public override string GetName()
        {
            return "AUDITLOGMONITOR";
        }


        public override string DisplayName
        {
            get
            {
                return "Audit Log Monitor";
            }
        }


        public override void Initialize()
        {
            // The service can be added only when the audit log monitor licence is present; Work
            // checks the same flag again on every run.
            CanAddService = Application.Config.ALMIsLicensed;
            Interval = 15; // minutes
        }

        public override void OnServiceStop()
        {
            base.OnServiceStop();
        }


        public override void Work()
        {
            if (Application.Config.ALMIsLicensed)
            {
                // Work needed aside from actual work:
                // as needed: create/update AUDIT_AGGREGATE table, install email templates

                // install sql resource, install email templates
                if (!m_bConfigDone || SharedDornenoOnlineService)
                {
                    // The flag is set before setup runs, so on an unshared service a failed setup
                    // is not tried again by this instance; a shared online service repeats setup
                    // on every run.
                    m_bConfigDone = true;
                    using (var config = new DornenoML.JZD.Config(Application))
                    {
                        // create aggregate table if needed
                        if (config.CreateAggregateTable() == false)
                        {
                            Trace.WriteLine("Failed to create AUDIT_AGGREGATE database table", "WARNING");
                            return;
                        }

                        // install email templates in www directory
                        m_sEmailTemplatesDirectory = config.InstallEmailTemplates();
                        if (m_sEmailTemplatesDirectory == null)
                        {
                            Trace.WriteLine("Could not install e-mail templates", "WARNING");
                            return;
                        }
                    }
                }

                // Start timing object
                using (var s = new DornenoML.JZD.Scheduler(Application))
                {
                    // Check for long term analysis timespan
                    System.DateTime dtRunTime;
                    // ShouldRun also hands back a timestamp, which RunLongTermCollector treats as
                    // the time the long-term task last ran.
                    if (s.ShouldRun(DornenoML.JZD.Scheduler.ScheduledTask.LongTermCollector, out dtRunTime))
                    {
                        RunLongTermCollector(s, dtRunTime);
                    }

                    // Check for any work to be done for short-term analysis and reporting
                    if (s.ShouldRun(DornenoML.JZD.Scheduler.ScheduledTask.ShortTermCollector, out dtRunTime))
                    {
                        RunShortTermCollector(s);
                    }

                    // Check if any report is pending for e-mail
                    if (s.ShouldRun(DornenoML.JZD.Scheduler.ScheduledTask.EmailBuilder, out dtRunTime))
                    {
                        RunEmailBuilder(s);
                    }
                }
            }
        }


        private void RunEmailBuilder(DornenoML.JZD.Scheduler s)
        {
            s.IndicateProgress(DornenoML.JZD.Scheduler.ScheduledTask.EmailBuilder, 0);
            using (var email = new DornenoML.JZD.EmailBuilderJZD(Application, s))
            {
                // Send report(s) that have been prepared by the ShortTimeCollector
                string strAllWarnings = email.CombineAllWarnings();
                if (!string.IsNullOrEmpty(strAllWarnings))
                {
                    Trace.WriteLine(strAllWarnings);

                    if (!string.IsNullOrEmpty(email.Recipients))
                    {
                        email.SendEmail(strAllWarnings);
                    }
                }

                // The scheduled mailing is marked complete even when nothing was mailed, that is
                // when no warnings were combined or no recipients are set.
                Application.Config.ALMEmailSchedule.CompleteScheduledMailing();
            }
            s.IndicateProgress(DornenoML.JZD.Scheduler.ScheduledTask.EmailBuilder, -1);
        }

        /// <summary>
        /// Runs only when the last run is more than seven days old. A last run ten days ago passes,
        /// while one three days ago is skipped even though the scheduler said the task was due.
        /// </summary>
        private void RunLongTermCollector(DornenoML.JZD.Scheduler s, System.DateTime dtLastRun)
        {
            // Determine if we are required to run
            if (dtLastRun < System.DateTime.Now.AddDays(-7))
            {
                s.IndicateProgress(DornenoML.JZD.Scheduler.ScheduledTask.LongTermCollector, 0);
                using (var lt_collector = new DornenoML.JZD.LongTermDataCollectorJZD(Application, s))
                {
                    int threshold = lt_collector.Threshold;
                    var aggregateData = lt_collector.AggregateAuditRecords();
                    // The collector's threshold configures the distribution computer, and the
                    // thresholds it computes over the aggregated records are what the aggregate
                    // table receives.
                    var listThresholds = new DornenoML.Common.DistributionComputer(threshold).
                        ComputeThresholds(aggregateData);

                    lt_collector.WriteAggregateTable(listThresholds);
                }
                s.IndicateProgress(DornenoML.JZD.Scheduler.ScheduledTask.LongTermCollector, -1);
            }
        }

        private void RunShortTermCollector(DornenoML.JZD.Scheduler s)
        {
            s.IndicateProgress(DornenoML.JZD.Scheduler.ScheduledTask.ShortTermCollector, 0);
            using (var st_collector = new DornenoML.JZD.ShortTermDataCollectorJZD(Application, s))
            {
                st_collector.GenerateReports();
            }
            s.IndicateProgress(DornenoML.JZD.Scheduler.ScheduledTask.ShortTermCollector, -1);
        }


        public override void Dispose()
        {
            // Exceptions from the base disposal are swallowed, so disposing this process does not
            // throw.
            try
            {
                base.Dispose();
            }
            catch
            {
            }
        }
    }
}

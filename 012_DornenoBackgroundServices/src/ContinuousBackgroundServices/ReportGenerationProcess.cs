/*
 * Runs one pass of scheduled report generation each time the continuous service calls Work.
 * GetReports queries the report items, and LoadReports turns each row into a Report, keeps the
 * scheduled ones in a list keyed by a unique execution time and returns the earliest date. Work
 * then either exits, when that date lies beyond the next interval, or waits for it. Due reports
 * are executed in parallel: each worker takes one report from a shared queue under a lock, runs it
 * if its date has passed, stores its next generation date and disposes it. A stop flag set by
 * OnServiceStop is read by both the waiting loop and the workers. Counters and timings gathered
 * along the way are exposed through ProcessData.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Dorneno.DornenoApp;
using Dorneno.DornenoApp.Db;
using Dorneno.DornenoDoc;

namespace Dorneno.BackgroundServices.ContinuousBackgroundServices
{
   /// <summary>
    ///  Checks the Next Generation date of reports in the background every 15 minutes.
    ///  If a report must be generated, this background process will do that, if not, the next report waiting for generation is checked.
   /// </summary>
    public class ReportGenerationProcess : DornenoContinuousBackgroundProcess
    {
                #region members
        /// <summary>
        /// Set by OnServiceStop and polled by the wait loop and by every parallel worker in Work,
        /// so a stop ends the waiting within about a second and keeps new reports from starting.
        /// </summary>
        private bool m_bServiceIsStopping;
        /// <summary>
        /// Rebuilt from scratch on every read of ProcessData; Dispose sets it to null.
        /// </summary>
        private SortedDictionary<string, string> m_ProcessData;
        //desclarations for processdata
        private int m_iNumScheduledOverviews;
        /// <summary>
        /// Incremented once per report whose Execute returns true; nothing shown resets it, so it
        /// counts over the life of the process, while the scheduled count is overwritten on each
        /// pass.
        /// </summary>
        private int m_iNumGeneratedOverviews;
        /// <summary>
        /// The per-type counters are raised only for generated reports, by the layout-type switch
        /// in Work; a layout type not listed in that switch adds to none of them.
        /// </summary>
        private int m_iNumEmailOverviews;
        private int m_iNumPublicationOverviews;
        private int m_iNumMgmtOverviews;
        /// <summary>
        /// Sum of the wall-clock durations of every executed report, generated or not; ProcessData
        /// divides it by the generated count to get the average.
        /// </summary>
        private TimeSpan m_tsTotalExecutionTime = TimeSpan.Zero;
        /// <summary>
        /// Longest single execution seen so far, compared and replaced after each run.
        /// </summary>
        private TimeSpan m_tsTimePerOverviewMax = TimeSpan.Zero;
        //for SOSF: first dorneno online customer from this iteration
        private string m_sFirstDornenoOnlineCustomer;
        //flag to indicate if during the current iteration the execution of reports is necessary
        private bool m_bDornenoOnlineReportsToExecute;
        //Customers that were processed
        private StringBuilder m_sbCustomersProcessed;
        //Customers that were not processed due to no report(s) for execution
        private StringBuilder m_sbCustomersNotProcessed;

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public ReportGenerationProcess()
        {
            // to be sure we are using the correct interval
            this.Interval = 15;
        }

        /// <summary>
        /// Initialize 
        /// </summary>
        public override void Initialize()
        {
           
        }

        #region events

              /// <summary>
        /// Render quick stop to the service
        /// </summary>
        public override void OnServiceStop()
        {
            // Work polls this flag rather than being interrupted, so a report already executing
            // finishes before the loop stops.
            m_bServiceIsStopping = true;
            base.OnServiceStop();
        }

        #region Overrides
        /// <summary>
        /// Exceptions are caught and traced at three levels: per report, around the parallel loop
        /// and around the whole pass. A failure is written to the trace and Work returns normally
        /// instead of throwing to its caller.
        /// </summary>
        public override void Work()
        {

            Queue<Report> qReports;
            DateTime dtNextGen, dtNext;


            try
            {
                //iteration statistics about SOSF case is written when 
                //the first dorneno online customer starts the Work()
                if (this.SharedDornenoOnlineService)
                {
                    // In the shared online mode the customer lists are created on first use and
                    // kept between calls to Work, so they can span a round of customers.
                    if (m_sbCustomersProcessed == null)
                    {
                        m_sbCustomersProcessed = new StringBuilder();
                    }
                    if (m_sbCustomersNotProcessed == null)
                    {
                        m_sbCustomersNotProcessed = new StringBuilder();
                    }
                    string currentCustomer = this.DornenoOnlineCustomer;
                    // The first customer's turn starts a new round of the shared service, so the
                    // previous round's customer lists are written out and reset here.
                    // m_sFirstDornenoOnlineCustomer is never assigned in this class.
                    if (String.Compare(currentCustomer, m_sFirstDornenoOnlineCustomer) == 0)
                    {
                        Trace.WriteLine(
                            "Iteration summary:\r\n" + 
                            " Reports executed for customers: " + m_sbCustomersProcessed.ToString() +
                            "\r\n Customers checked but no reports executed: " + m_sbCustomersNotProcessed.ToString());
                        m_sbCustomersProcessed.Clear();
                        m_sbCustomersNotProcessed.Clear();
                    }
                }

                // LoadReports fills this list keyed by execution time, so its values come out in
                // date order and the queue below hands out reports earliest first. The returned
                // value is the earliest valid next generation date, or DateTime.MaxValue when
                // there is none.
                SortedList<DateTime, Report> slReports = new SortedList<DateTime, Report>();
                dtNext = LoadReports(ref slReports);
                m_iNumScheduledOverviews = slReports.Count;

                // Copying the reports into a queue lets the parallel workers take them one by one;
                // the list reference is dropped because the queue holds the reports from here on.
                qReports = new Queue<Report>(slReports.Values);
                slReports = null;

                // With Interval 15 at 09:00, a first date of 09:20 lies beyond 09:15, so the pass
                // exits and a later pass picks it up; a first date of 09:10 makes Work wait below
                // until 09:10. An empty load returns DateTime.MaxValue and always exits here.
                if (DateTime.Now.AddMinutes(this.Interval) < dtNext)
                {
                    WriteToProfiler("No reports need to be executed in this iteration, exit process");
                    DisposeReports(qReports);
                    return;
                }

                WriteToProfiler("Waiting for earliest report generation date: " + dtNext.ToString());

                // Polls once per second instead of using one long sleep, so a stop request is
                // noticed quickly; if dtNext has already passed, the loop does not run.
                while (!m_bServiceIsStopping && DateTime.Now < dtNext)
                {
                    // we are not going to use all this waiting time, just waiting 1 second would be to long
                    Thread.Sleep(1000);
                }

                // On a stop, every queued report is disposed before returning, since none of them
                // will be executed.
                if (m_bServiceIsStopping == true)
                {
                    DisposeReports(qReports);
                    return;
                }

                dtNextGen = DateTime.MinValue;

#region parrallel foreach loop


                try
                {
                    // The iteration count is fixed at the queue length before any worker starts,
                    // so each iteration dequeues exactly one report. Queue gives no protection
                    // against concurrent access, hence the lock around Dequeue.
                    Parallel.For(0, qReports.Count, (i, state) =>
                    {
                        Report dequeued;
                        lock (qReports)
                        {
                            dequeued = qReports.Dequeue();
                        }
                        // The using disposes the report at the end of its iteration, whether it
                        // was executed, only logged or threw.
                        using (Report r = dequeued)
                        {

                            try
                            {
                                if (r != null)
                                {

                                    if (m_bServiceIsStopping == true)
                                    {
                                        // state.Stop prevents further iterations from starting;
                                        // iterations already running finish their own report.
                                        state.Stop();
                                        return;
                                    }

                                    // This is held per worker. It is
                                    // read back in this iteration only, for the comparison and the
                                    // profiler line.
                                    DateTime dtReportNextGen = r.NextGen;

                                    // Work waited only until the earliest date, so later reports
                                    // in the queue may still lie in the future; those are only
                                    // logged here and are handled by a later pass.
                                    if (dtReportNextGen < DateTime.Now)
                                    {
                                        Trace.WriteLine("Generating report " + r.ToString());

                                        DateTime dtStart = DateTime.Now,
                                            dtNextSpecific = DateTime.MinValue;

                                        // Duration is measured around Execute and added to the
                                        // totals whether or not Execute reports success.
                                        bool bGenerated = r.Execute(true);

                                        TimeSpan ts = DateTime.Now - dtStart;
                                        if (bGenerated)
                                        {
                                            m_iNumGeneratedOverviews++;
                                            switch (r.ReportType)
                                            {
                                                case Dorneno.DornenoRpt.DornenoRptLayout.DornenoLayoutType.EmailLayout:
                                                    {
                                                        m_iNumEmailOverviews++;
                                                        break;
                                                    }
                                                case Dorneno.DornenoRpt.DornenoRptLayout.DornenoLayoutType.PubLayout:
                                                case Dorneno.DornenoRpt.DornenoRptLayout.DornenoLayoutType.SelLayout:
                                                case Dorneno.DornenoRpt.DornenoRptLayout.DornenoLayoutType.ZipLayout:
                                                    {
                                                        m_iNumPublicationOverviews++;
                                                        break;
                                                    }
                                                case Dorneno.DornenoRpt.DornenoRptLayout.DornenoLayoutType.YrMgField:
                                                    {
                                                        m_iNumMgmtOverviews++;
                                                        break;
                                                    }
                                            }
                                        }
                                        if (ts > m_tsTimePerOverviewMax)
                                        {
                                            m_tsTimePerOverviewMax = ts;
                                        }
                                        m_tsTotalExecutionTime += ts;

                                        // MaxValue marks a next-generation source not handled by
                                        // the switch, for example ByDate. The check after the
                                        // switch turns it into a seven-day postponement.
                                        dtNextSpecific = DateTime.MaxValue;

                                        switch (r.NextGenDateType)
                                        {
                                            case Report.NextGenSources.ByRecurrence:
                                                {
                                                    dtNextSpecific = r.DornenoRptObject.Layout.RecurInfo.NextGenerationDate(DateTime.Now);
                                                    break;
                                                }
                                            case Report.NextGenSources.BySchedule:
                                                {
                                                    dtNextSpecific = r.GetNextScheduledDate();
                                                    break;
                                                }
                                        }


                                        // Both MinValue and MaxValue count as no valid date. For
                                        // example, a report executed at 10:00 on a Monday with no
                                        // usable date is given 10:00 on the following Monday.
                                        if (DateTime.Compare(dtNextSpecific, DateTime.MinValue) == 0 || DateTime.Compare(dtNextSpecific, DateTime.MaxValue) == 0)
                                        {
                                            Trace.WriteLine("Invalid next generation date for report " + r.ToString() + "; postpone execution for next 7 days");
                                            dtNextSpecific = DateTime.Now.AddDays(7);
                                        }

                                        // Called for every executed report, whether Execute
                                        // returned true or false.
                                        r.UpdateNextGenDate(dtNextSpecific);
                                    }
                                    else
                                    {
                                        WriteToProfiler("Next gen for report " + r.ToString() + ": " + dtReportNextGen.ToString());
                                    }
                                }
                            }

                            catch (Exception e)
                            {
                                // A failing report is traced and the loop continues with the
                                // others.
                                Trace.WriteLine(e);
                            }

                            // Runs for every report handled in this iteration, except when the
                            // stop check returned early.
                            App.GCCollect(0, true, false, false);

                        }
                    });
                }
                catch (Exception e)
                {
                    Trace.WriteLine(e);
                }
#endregion

                WriteToProfiler("Processed the last item");
            }
                catch (Exception e)
            {
                Trace.WriteLine(e);
            }
        }
        #endregion

        #endregion

        /// <summary>
        /// Load the report items that need to be generated. 
        /// </summary>
        /// <param name="slReports"></param>
        private DateTime LoadReports(ref SortedList<DateTime, Report> slReports)
        {
            // MaxValue means no scheduled report had a usable date; Work treats that as nothing to
            // do.
            DateTime result = DateTime.MaxValue;
            try
            {
                DataSet ds = GetReports();

                if (ds != null && ds.Tables.Count > 0)
                {
                    DataTable dt = ds.Tables[0];

                    WriteToProfiler("Reports found: " + dt.Rows.Count.ToString());

                    // Poll horizon: at 09:00 with Interval 15 this is 09:15. It is used only by
                    // the management-overview condition below.
                    DateTime dtPoll = DateTime.Now.AddMinutes(this.Interval);

                    foreach (DataRow row in dt.Rows) //iterate through reports
                    {
                        try
                        {
                            // Email-layout rows are skipped entirely while the email service is
                            // disabled, before any Report is built, so they are neither counted
                            // nor queued.
                            if (this.Application.Config.EmailServiceIsDisabled &&
                                DornenoGlobal.ConvertNullToInt32(row["NUM2"]) == (int)DornenoRpt.DornenoRptLayout.DornenoLayoutType.EmailLayout)
                            {
                                Trace.WriteLine(String.Format("Email overview [{0} - {1}] can not be generated as email service is disabled in config editor",
                                    DornenoGlobal.ConvertNullAndTrim(row["TEXT1"]), 
                                    DornenoGlobal.ConvertNullAndTrim(row["ITEM_KEY"])), "WARNING");
                                continue;
                            }
                            bool bEmailManagementOverView = false;
                            // A report that ends up unscheduled is disposed at the end of this
                            // iteration; scheduled ones go into the list and are disposed later by
                            // Work.
                            Report r = new Report(this.Application, row);
                            r.Parent = this;

                            bool bScheduled = r.DornenoRptObject.Layout.IsScheduled;
                            DateTime dtNextGen = r.NextGen;

                            // A scheduled management overview with recipients also gets a second,
                            // email-flagged Report further down; one without recipients is only
                            // traced.
                            if (r.DornenoRptObject.Layout.LayoutType == Dorneno.DornenoRpt.DornenoRptLayout.DornenoLayoutType.YrMgField)
                            {
                                if (bScheduled)
                                {
                                    if (r.DornenoRptObject.Layout.RecurInfo.Recipients.Length == 0)
                                    {
                                        Trace.WriteLine("Report \"" + r.DornenoRptObject.ReportName + "\" does not have any recipients");
                                    }
                                    else
                                    {
                                        bEmailManagementOverView = true;
                                    }
                                }

                                // An unscheduled management overview without the email flag, due
                                // before the poll horizon, is still queued, with emailing turned
                                // off. Because r.Parent is this process, the configured management
                                // report user is set on the process itself when it has none.
                                if (!bEmailManagementOverView
                                    && this.Application.Config.ManagementOverviewScheduledDays.Length > 1
                                    && !r.EmailManagementOverview
                                    && dtNextGen < dtPoll)
                                {
                                    if (r.Parent.User.Length == 0)
                                    {
                                        r.Parent.User = this.Application.Config.WebPart_ManagementReportUser;
                                    }
                                    bScheduled = true;
                                    r.DoNotEmailReport = true;
                                }
                            }

                            if (bScheduled)
                            {
                                // A MinValue date keeps the report in the list but leaves it out
                                // of the earliest-date result.
                                if (dtNextGen > DateTime.MinValue)
                                {

                                    // With RunLapsed, a date from earlier today that has already
                                    // passed becomes now; for example, 08:00 seen at 09:00 is due
                                    // at once. A lapsed date from a previous day is kept as it is.
                                    if (dtNextGen > DateTime.Today && dtNextGen < DateTime.Now && r.DornenoRptObject.Layout.RecurInfo.RunLapsed)
                                    {
                                        dtNextGen = DateTime.Now;
                                    }

                                    if (dtNextGen < result)
                                    {
                                        result = dtNextGen;
                                    }
                                }
                                // AddReportToList shifts duplicate dates by a second at a time, so
                                // the key it stores can differ from dtNextGen.
                                AddReportToList(dtNextGen, r, ref slReports);

                                if (bEmailManagementOverView)
                                {
                                    // The second Report is built from the same row but takes its
                                    // date as ByDate. It is queued only if both its key and its
                                    // date differ from the first report; otherwise it is disposed
                                    // at once.
                                    Report r2 = new Report(this.Application, row);
                                    r2.EmailManagementOverview = true;
                                    r2.Parent = this;
                                    r2.NextGenDateType = Report.NextGenSources.ByDate;
                                    r2.DoNotEmailReport = r.DoNotEmailReport;
                                    dtNextGen = r2.NextGen;

                                    if (dtNextGen < result && dtNextGen > DateTime.MinValue)
                                    {
                                        result = dtNextGen;
                                    }
                                    if (r2.ReportKey != r.ReportKey && r2.NextGen != r.NextGen)
                                    {
                                        AddReportToList(dtNextGen, r2, ref slReports);
                                    }
                                    else
                                    {
                                        r2.Dispose();
                                    }
                                }
                            }
                            else if (App.Config.IsProfiling)
                            {
                                Trace.WriteLine(string.Format("Not scheduled: report {0} [{1}]", r.ReportKey, r.DornenoRptObject.ReportName), "VERBOSE");
                            }
                            if (!bScheduled)
                            {
                                r.Dispose();
                            }

                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine(e);
                        }
                    }
                }
                else
                {
                    Trace.WriteLine("No reports found");
                }
            }

            catch (Exception e)
            {
                Trace.WriteLine(e);
            }

            return result;
        }

        /// <summary>
        /// Add report with execution date to list of reports to be generated. If other report already has this execution date, try the next second until a free execution date is found. 
        /// </summary>
        /// <param name="dtExec"></param>
        /// <param name="rpt"></param>
        /// <param name="slReports"></param>
        private void AddReportToList(DateTime dtExec, Report rpt, ref SortedList<DateTime, Report> slReports)
        {
            try
            {
                // Keys in a SortedList must be unique, so a clash moves the report one second
                // later until a free slot is found. For example, three reports at 10:00:00 end up
                // at 10:00:00, 10:00:01 and 10:00:02, in the order they were loaded.
                while (slReports.ContainsKey(dtExec))
                {
                    dtExec = dtExec.AddSeconds(1);
                }

                slReports.Add(dtExec, rpt);

                if (base.App.Config.IsProfiling)
                {
                    Trace.WriteLine(string.Format("Scheduled for {0}: report {1} [{2}]", dtExec, rpt.ReportKey, rpt.DornenoRptObject.ReportName), "VERBOSE");
                }
            }
            catch (Exception e)
            {
                // A failure here leaves the report out of the list; it is only traced.
                Trace.Write(e);
            }
        }
        /// <summary>
        /// Dispose the reports left in the queue.
        /// </summary>
        private static void DisposeReports(Queue<Report> qReports)
        {
            // Used on the early exits of Work to free every loaded report; null entries are
            // skipped.
            while (qReports.Count > 0)
            {
                Report rep = qReports.Dequeue();
                if (rep != null)
                {
                    rep.Dispose();
                }
            }
        }

        #region abstract implementations

        public override string GetName()
        {
            // Fixed identifier, separate from the user-facing DisplayName below.
            return "CONTINUOUSBACKGROUNDSERVICE_RPTGEN";
        }

        public override string DisplayName
        {
            get { return "Overview Generator"; }
        }

         public override bool Requires32Bit
        {
            // Reported to the base service as requiring a 32-bit process.
            get { return true; }

        }
        #endregion

        /// <summary>
        /// Each read builds a fresh dictionary from the counters. The numeric prefixes in the keys
        /// make the SortedDictionary list them in order, 00 to 06.
        /// </summary>
        public override SortedDictionary<string, string> ProcessData
        {
            get
            {
                try {
                    m_ProcessData = new SortedDictionary<string, string>();
                    m_ProcessData.Add("RPTGEN_00SCHEDULED", this.m_iNumScheduledOverviews.ToString());
                    m_ProcessData.Add("RPTGEN_01GENERATED", this.m_iNumGeneratedOverviews.ToString());
                    // The breakdown and timings appear only once at least one report has been
                    // generated, which also keeps the divisor below above zero.
                    if(m_iNumGeneratedOverviews > 0){
                            m_ProcessData.Add("RPTGEN_02EMAIL", this.m_iNumEmailOverviews.ToString());
                            m_ProcessData.Add("RPTGEN_03PUBLICATION", this.m_iNumPublicationOverviews.ToString());
                            m_ProcessData.Add("RPTGEN_04MGMT", this.m_iNumMgmtOverviews.ToString());
                            m_ProcessData.Add("RPTGEN_05TIMEMAX", this.m_tsTimePerOverviewMax.ToString());
                            
                            // Average in whole milliseconds: a total of 9000 ms over 3 generated
                            // reports gives 3000, shown as 00:00:03.
                            int iAvgMs = (int)this.m_tsTotalExecutionTime.TotalMilliseconds / m_iNumGeneratedOverviews;
                            TimeSpan tsAvg = new TimeSpan(0, 0, 0, 0, iAvgMs);
                            m_ProcessData.Add("RPTGEN_06TIMEAVG", tsAvg.ToString());
                           
                    }
                    
                }

                catch (Exception e)
                {
                    // On a failure, the entries added so far are still returned.
                    Trace.Write(e);
                }

                return m_ProcessData;
            }
        }

        /// <summary>
        /// Get reports from the database
        /// </summary>
        /// <returns>A DataSet filled with reports</returns>
        private DataSet GetReports()
        {

            // While useTiming is 0, the block below always adds the email-layout clause.
            int useTiming = 0 ;
            // Selects live report items under RPTGLOBAL whose NUM2 layout type is one of those
            // handled in Work. The string ends inside an open parenthesis that is closed further
            // down.
            string sQuery = string.Format(
            @"SELECT
                    I.ITEM_KEY
                  , I.NUM3
                  , I.NUM2
                  , I.DATE3
                  , I.DATE4
                  , I.DATE5
                  , I.TEXT1
              FROM ITEM I
              WHERE I.IT_PARENT_KEY = 'RPTGLOBAL'
                    AND I.ITEMTYPE_KEY = 'REPORT'
                    AND I.ITEM_DELETED IS NULL
                    AND ((I.NUM2 = {0}   OR I.NUM2 = {1}  OR I.NUM2 = {2} OR I.NUM2 = {4} )",
                  (int)Dorneno.DornenoRpt.DornenoRptLayout.DornenoLayoutType.PubLayout,
                  (int)Dorneno.DornenoRpt.DornenoRptLayout.DornenoLayoutType.SelLayout,
                  (int)Dorneno.DornenoRpt.DornenoRptLayout.DornenoLayoutType.ZipLayout,
                  (int)Dorneno.DornenoRpt.DornenoRptLayout.DornenoLayoutType.EmailLayout,
                  (int)Dorneno.DornenoRpt.DornenoRptLayout.DornenoLayoutType.YrMgField);

            if (useTiming == 0)
            {
                // Email layouts also match when DATE4 falls within the next hour or is empty. By
                // SQL precedence, BOL3='1' binds to this clause only, not to the whole filter.
                sQuery += string.Format(" OR (I.NUM2 = {0} AND (I.DATE4 <= {1}  OR I.DATE4 IS NULL)) ",
                    (int)Dorneno.DornenoRpt.DornenoRptLayout.DornenoLayoutType.EmailLayout,
                    this.Application.DataConn.DateToSql(DateTime.Now.AddHours(1), true));
                sQuery += " AND I.BOL3='1' ";
            }

            sQuery += " ) ";
            sQuery += " AND I.ITEM_DELETED IS NULL";
            // Sorts by highest layout type first, then by DATE4; LoadReports re-sorts the reports
            // by execution date in its list anyway.
            sQuery += " ORDER BY I.NUM2 DESC, I.DATE4";
            DataSet ds = new DataSet();
            WriteToProfiler("Executing SQL Query: " + sQuery, "GetReports");
            this.Application.DataConn.SqlQuery(sQuery, ds, "REPORTS", Index.ItemTextNumDate, "I");

            return ds;
        }


        #region IDisposable Members

        /// <summary>
        /// The base is disposed first and then the process data is dropped; any exception during
        /// disposal is swallowed.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                base.Dispose();
                m_ProcessData = null;
            }
            catch { }
        }

        #endregion

    
    }
}

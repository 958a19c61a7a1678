/*
 * Deletes ZGW audit records older than a configured number of months while the current time lies
 * within a configured daily window. It works through the AUDIT_ID key space one range at a time.
 * After each range, the index of the next range is saved as a setting, so a run cut short by the
 * window resumes where it stopped on the next call. Only a call that covers every range records
 * the completion timestamp that AlreadyCompletedToday checks to hold off later calls.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Dorneno.DornenoDoc;

namespace Dorneno.BackgroundServices.ContinuousBackgroundServices
{
    public class ZgwAuditCleanup : DornenoContinuousBackgroundProcess
    {
        /// <summary>
        /// Bounds of the daily window, read from configuration and compared with the current time
        /// by IsInTimeLimit.
        /// </summary>
        private string m_sStartTime = string.Empty;
        private string m_sEndTime = string.Empty;
        /// <summary>
        /// Name of the setting under which the next range index is kept between runs.
        /// </summary>
        private const string LASTITERATION = "ZgwAuditCleanupLastIteration";
        /// <summary>
        /// The cutoff date and its SQL literal are recomputed at the start of each run and used by
        /// every range delete in it.
        /// </summary>
        System.DateTime m_dtMaxAuditDate = default(System.DateTime);
        string m_sMaxAuditDateSql = null;
        /// <summary>
        /// Deleted row count for the current run only; it is reset at the start of each run and
        /// reported at the end.
        /// </summary>
        int m_iTotalDeleted = 0;

        public override string GetName()
        {
            return "ZGWAUDITCLEANUP";
        }

        public override string DisplayName
        {
            get
            {
                return "ZGW Audit Clean-up";
            }
        }

        public override void Initialize()
        {
            this.CanAddService = Application.Config.ZgwAuditCleanupEnabled;
            Interval = 15;
            this.m_sStartTime = Application.Config.ZgwAuditCleanupTaskStartTime;
            this.m_sEndTime = Application.Config.ZgwAuditCleanupTaskEndTime;
        }

        public override void OnServiceStop()
        {
            base.OnServiceStop();
        }

        public override void Work()
        {
            if (Application.Config.ZgwAuditCleanupEnabled && !AlreadyCompletedToday())
            {
                // Captured before deleting starts, so a completed run stores its start time as the
                // last run timestamp.
                string sNow = DornenoGlobal.TimestampString(System.DateTime.UtcNow);
                
                m_iTotalDeleted = 0; // statistics
                int cnt = 0;

                // Calculate the date that is X months ago
                m_dtMaxAuditDate = System.DateTime.Today.AddMonths(-Application.Config.ZgwAuditRetentionMonths);
                
                // Sql statement to test dates to
                m_sMaxAuditDateSql = Application.DataConn.DateToSql(m_dtMaxAuditDate, false);

                bool bStarted = false;

                // cnt limits a call to one pass over all ranges, so no range is visited twice in
                // the same call.
                while (IsInTimeLimit() && cnt < MAXKEYRANGE)
                {
                    if (!bStarted)
                    {
                        Trace.WriteLine(string.Format(CultureInfo.InvariantCulture, "Deleting ZGW audit records older than {0:d-MMM-yyyy} ", m_dtMaxAuditDate));
                        bStarted = true;
                    }

                    int iIteration = GetIteration();
                    CleanupAuditRange(iIteration);
                    // Example: when the saved index is the last range, MAXKEYRANGE - 1, the next
                    // saved value wraps to 0.
                    iIteration = ((iIteration + 1) % MAXKEYRANGE);
                    // Saved after every range, so a stop or the end of the window loses at most
                    // the range in progress.
                    WriteIteration(iIteration);
                    
                    cnt++;
                } // end while

                // Save end statistics
                if (cnt > 0)
                {
                    StringBuilder sbTraceMsg = new StringBuilder();
                    // Only a full sweep within one call stores the completion timestamp. A partial
                    // sweep leaves it unchanged, so later calls inside the window continue from
                    // the saved range.
                    if (cnt == MAXKEYRANGE)
                    {
                        sbTraceMsg.AppendLine("ZGW Audit clean-up complete. ");
                        Application.Config.ZgwAuditCleanupLastRunTimestampUTC = sNow;
                    }
                    else
                    {
                        sbTraceMsg.AppendLine("ZGW Audit clean-up processing ended because the time limit was reached. ");
                        sbTraceMsg.AppendLine(string.Format("Processed ranges {0} - {1}", m_sStartKeyRange, m_sEndKeyRange));
                    }
                    sbTraceMsg.AppendFormat("Total deleted zgw audit records: {0}", m_iTotalDeleted);
                    Trace.WriteLine(sbTraceMsg.ToString());

                } // end if
            }
        }
        private bool AlreadyCompletedToday()
        {
            string sLastRunDateString = Application.Config.ZgwAuditCleanupLastRunTimestampUTC;
            return AlreadyCompletedToday(sLastRunDateString, "Zgw audit clean-up was already completed less than 24 hours ago, at {0}");
        }
        

        // Remove audit logs with a date less than X months ago.
        private void CleanupAuditRange(int iIteration)
        {
            try
            {
                // Construct SQL limiting search range
                string sqlRange = RangeCond(@"AUDIT_ID", iIteration);

                // Run the actual cleanup
                string sqlstring = @"DELETE FROM ZGW_AUDIT WHERE " + sqlRange;
                // Only rows dated before the cutoff are deleted. Example: six months of retention
                // keeps every row from the local date six months before today onward.
                sqlstring += @" AND AUDIT_DATE < " + m_sMaxAuditDateSql;

                int iDeleted = Application.DataConn.SqlExec(sqlstring);
                if (iDeleted > 0)
                {
                    m_iTotalDeleted += iDeleted;
                } 
            }
            catch (Exception e)
            {
                // Errors are traced and swallowed, so the caller still advances the saved index
                // past a failing range.
                Trace.Write(e);
            }
        }
        

        private void WriteIteration(int i)
        {
            PutSetting(LASTITERATION, i.ToString(), false);
        }


        private int GetIteration()
        {
            // Negative stored values are raised to 0.
            return Math.Max(0, DornenoGlobal.ConvertNullToInt32(GetSetting(LASTITERATION)));
        }


        private bool IsInTimeLimit()
        {
            return DornenoDate.IsBetweenTimes(m_sStartTime, m_sEndTime);
        }


        public override void Dispose()
        {
            try
            {
                // Exceptions from the base disposal are swallowed, so disposing this process does
                // not throw.
                base.Dispose();
            }
            catch
            {
            }
        }
    }
}

/*
 * Serializes on-demand scan runs through one static queue and one worker task. Callers enqueue an
 * App and block until the queue is drained and the worker idle, or until stop or a 60-second
 * timeout; the worker, started by Initialize, runs an OnDemandScanProcess for each App in turn.
 */
using Dorneno.DornenoApp;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Dorneno.BackgroundServices
{
    public class OnDemandScanQueue
    {
        private static ConcurrentQueue<App> m_cqOnDemand = new ConcurrentQueue<App>();
        private static bool m_bStop = false;
        private static string m_sAdminSection = DornenoApp.App.GetSectionFromCommandLine(null);
        private static bool m_bIdle = true;

        public static void RequestOnDemandScanProcess(App app)
        {
            m_cqOnDemand.Enqueue(app);
            // The short sleep gives the worker a chance to pick up the request before the wait starts;
            // the wait itself only ends once the queue is drained and the worker is idle again.
            Thread.Sleep(10);
            // Boolean Wait Until Operations...
            SpinWait.SpinUntil(() => Volatile.Read(ref m_bStop) || (m_cqOnDemand.IsEmpty && Volatile.Read(ref m_bIdle)), 60000);
        }

        public static void Terminate()
        {
            Volatile.Write(ref m_bStop, true);
        }

        public static void Initialize()
        {
            Task.Run(() => Work());
        }

        private static void Work()
        {
            while (true)
            {
                App app;
                // Idle is cleared before dequeuing so a waiting caller never sees an empty queue
                // with an idle worker while a just-taken request is still running.
                Volatile.Write(ref m_bIdle, false);
                if (m_cqOnDemand.TryDequeue(out app))
                {
                    try
                    {
                        Volatile.Write(ref m_bIdle, false);
                        using (OnDemandScanProcess onDemandScanProcess = new OnDemandScanProcess(app, m_sAdminSection))
                        {
                            onDemandScanProcess.RefreshScans();
                        }
                        continue;
                    }
                    catch (Exception e)
                    {
                        Trace.Write(e);
                        continue;
                    }
                }
                Volatile.Write(ref m_bIdle, true);
                // Waits without timeout for a new request or Terminate; pending requests are still
                // processed before the stop check, since it runs only after the queue is found
                // empty.
                SpinWait.SpinUntil(() => (Volatile.Read(ref m_bStop)) || !m_cqOnDemand.IsEmpty);
                if (Volatile.Read(ref m_bStop))
                {
                    break;
                }
            }
        }
    }
}

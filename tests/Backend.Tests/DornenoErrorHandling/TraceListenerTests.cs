/*
 * Checks DornenoTextWriterTraceListener writing into a fresh temp folder: the daily file name, the
 * tab-separated line layout, which categories each level keeps, and how exceptions are expanded.
 * It also checks MessageManager writing to the event log, which on this runtime goes to files
 * under the folder named in MONO_EVENTLOG_TYPE, and the exception it throws when that folder
 * cannot be created.
 */
using System;
using System.IO;
using Dorneno.ErrorHandling;
using Xunit;

namespace Backend.Tests.DornenoErrorHandling
{
    public class TraceListenerTests
    {
        /// <summary>
        /// A unique folder for each listener keeps each test's log file apart, because the file
        /// name only carries the day.
        /// </summary>
        private static DornenoTextWriterTraceListener NewListener(string level)
        {
            string dir = Path.Combine(Path.GetTempPath(), "dorneno-trace-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return new DornenoTextWriterTraceListener("Test", dir, level);
        }

        [Fact] // J40
        public void WritesDailyFileAndKeepsOnlyCategoriesOfTheLevel()
        {
            // At WARNING, lines with no category, "Info" or "Warning" are written, while "Error"
            // and the upper-case "WARNING" are not, so the category text is matched exactly as
            // written.
            var listener = NewListener(LogLevels.WARNING);
            listener.WriteLine("plain");
            listener.WriteLine("info", "Info");
            listener.WriteLine("warn", "Warning");
            listener.WriteLine("err", "Error");
            listener.WriteLine("shouted", "WARNING");

            Assert.EndsWith("Dorneno-Test-" + DateTime.Today.ToString("yyyyMMdd") + ".log", listener.FileName);
            string log = File.ReadAllText(listener.FileName);
            // Each line ends in tab, category, tab, message; with no category that field is left
            // empty.
            Assert.Contains("\t\tplain", log);
            Assert.Contains("\tInfo\tinfo", log);
            Assert.Contains("\tWarning\twarn", log);
            Assert.DoesNotContain("err", log);
            Assert.DoesNotContain("shouted", log);
        }

        [Fact]
        public void ExceptionIsExpandedWithResourceLabels()
        {
            var listener = NewListener(LogLevels.CRITICAL);
            // At CRITICAL the Error category is written, and the exception becomes "Message:" text
            // with the inner one after an "Inner Exception:" label.
            listener.WriteLine(new InvalidOperationException("outer", new IOException("inner")), "Error");

            string log = File.ReadAllText(listener.FileName);
            Assert.Contains("\tError\tMessage: outer", log);
            Assert.Contains("Inner Exception:Message: inner", log);
        }

        [Fact] // Mono writes the event log to files when MONO_EVENTLOG_TYPE is local:<folder>
        public void SilentMessageManagerWritesTheEventLogOrSaysWhyNot()
        {
            string dir = Path.Combine(Path.GetTempPath(), "dorneno-eventlog-" + Guid.NewGuid().ToString("N"));
            try
            {
                // With local:<folder>, entries go to <folder>/<log name>/<n>.log; the first entry
                // here is 1.log.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(dir, "log"));
                var manager = new MessageManager("Application", "Dorneno Test", true);
                manager.ShowShortExeptionMessage(new InvalidOperationException("disk full"), true);
                Assert.Contains("disk full", File.ReadAllText(Path.Combine(dir, "log", "Application", "1.log")));

                // a log folder that can't be made: the error names the log and keeps the cause
                File.WriteAllText(Path.Combine(dir, "file"), "");
                // A file stands where the log folder must be created, so creating it fails with
                // IOException.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(dir, "file"));
                Exception error = Assert.Throws<Exception>(() => manager.WriteErrorEvent("lost"));
                Assert.Contains("eventlog Application", error.Message);
                Assert.IsType<IOException>(error.InnerException);
            }
            finally
            {
                // Cleared in finally so a failed assert does not leave the variable set for later
                // tests in the same process.
                Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
            }
        }
    }
}

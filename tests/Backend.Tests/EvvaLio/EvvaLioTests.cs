/*
 * Runs the EvvaLio PDF converter both as separate mono processes and in process, and finds and
 * checks those processes through Linux /proc. WaitFor polls a condition until it yields a
 * non-default value. Workers finds this test's worker processes by their command line, and Listens
 * ties a pid to the converter's listening socket. End kills a started process and any worker still
 * left for this run. NewFile makes a blob item from a temporary text file for the conversion
 * tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNias;
using Dorneno.PDFConvertorService;
using EvvaLio;
using Xunit;
using Backend.Tests.GaltaNias;

namespace Backend.Tests.EvvaLio
{
    // The PDF converter service (025) on the test database; LibreOffice from .ci/services/libreoffice.sh.
    // Its processes get an extra argument run=<guid> (passed on to the worker), by which they are found and ended.
    public class EvvaLioTests
    {
        private static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EvvaLio.exe");
        /// <summary>
        /// Run id put on every process a test starts, so Workers and End touch only this test
        /// instance's processes.
        /// </summary>
        private readonly string m_sRun = Guid.NewGuid().ToString("N");

        private static T WaitFor<T>(Func<T> f, int seconds = 40)
        {
            T value = default(T);
            // Calls f up to seconds * 4 times and sleeps 250 ms after each default result. With
            // the default of 40 that is at most 160 calls, about 40 seconds, and on timeout the
            // last value, still default, is returned.
            for (int i = 0; i < seconds * 4 && object.Equals(value = f(), default(T)); i++)
                Thread.Sleep(250);
            return value;
        }

        /// <summary>
        /// A process counts as a worker when its NUL-separated cmdline contains both /console and
        /// the run id; a process that can't be read, for example because it just exited, is skipped
        /// by the catch.
        /// </summary>
        private int[] Workers() => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(n => n.All(char.IsDigit)).Select(int.Parse)
            .Where(pid => { try { string c = File.ReadAllText("/proc/" + pid + "/cmdline"); return c.Contains("/console") && c.Contains(m_sRun); } catch { return false; } }).ToArray();

        private static bool Listening(App app)
        {
            try { using (new TcpClient("127.0.0.1", app.Config.PdfConvertorServiceTcpChannel)) return true; } catch { return false; }
        }

        // the process holds the listening socket of the converter's port (/proc/net/tcp, state 0A)
        private static bool Listens(App app, int pid)
        {
            // /proc/net/tcp writes local ports as four hex digits, so port 9000 becomes ":2328".
            string port = ":" + app.Config.PdfConvertorServiceTcpChannel.ToString("X4");
            // Field 1 is the local address, field 3 the state and field 9 the socket inode, which
            // is turned into the form a socket fd's link target takes.
            var inodes = File.ReadAllLines("/proc/net/tcp").Skip(1).Select(l => l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(f => f[1].EndsWith(port) && f[3] == "0A").Select(f => "socket:[" + f[9] + "]");
            try { return Directory.GetFiles("/proc/" + pid + "/fd").Any(fd => inodes.Contains(ReadLink(fd))); } catch { return false; }
        }

        [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "readlink")]
        private static extern int readlink(string path, byte[] buffer, int size);

        private static string ReadLink(string path)
        {
            // readlink does not NUL-terminate, so only the n bytes it reports are decoded; a
            // failure gives an empty string, which matches no socket.
            byte[] b = new byte[256];
            int n = readlink(path, b, b.Length);
            return n > 0 ? System.Text.Encoding.ASCII.GetString(b, 0, n) : "";
        }

        private Process Start(string file, string args) => Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false });

        private void End(Process p)
        {
            // Killing the started process does not end the workers it spawned, so they are looked
            // up by run id and killed too; errors from processes already gone are ignored.
            try { p.Kill(); p.WaitForExit(); } catch { }
            foreach (int pid in Workers())
                try { Process.GetProcessById(pid).Kill(); } catch { }
        }

        private static OGaltaNiaBlob NewFile(App app, string name, string content)
        {
            string path = Path.Combine(Path.GetTempPath(), name);
            File.WriteAllText(path, content);
            OGaltaNiaBlob blob = new OGaltaNiaBlob { Application = app };
            Assert.True(blob.NewItem(ItemModelTests.New<OGaltaNiaDocument>(app, "", "DOCUMENT").ItemKey, "BLOB", "", path));
            File.Delete(path);
            return blob;
        }

        [Fact] // J28
        public void ServiceRestartsItsKilledWorker()
        {
            App app = ItemModelTests.NewApp();
            string sLock = Path.Combine(Path.GetTempPath(), "evvalio-" + m_sRun + ".lock");
            Process service = Start("mono-service", "--no-daemon -l:" + sLock + " \"" + Exe + "\" env=DornenoAdmin run=" + m_sRun);
            try
            {
                // The service starts a worker by itself; FirstOrDefault gives 0 when none appears
                // within the wait.
                int first = WaitFor(() => Workers().FirstOrDefault());
                Assert.NotEqual(0, first);
                Assert.True(WaitFor(() => Listens(app, first)));

                Process.GetProcessById(first).Kill();
                int second = WaitFor(() => Workers().FirstOrDefault(pid => pid != first));
                Assert.NotEqual(0, second);
                Assert.True(WaitFor(() => Listens(app, second)));
            }
            finally
            {
                End(service);
                File.Delete(sLock);
            }
        }

        [Fact] // J29
        public void FileItemIsConvertedOnRequest()
        {
            App app = ItemModelTests.NewApp();
            Process worker = Start("mono", "\"" + Exe + "\" /console run=" + m_sRun);
            try
            {
                Assert.True(WaitFor(() => Listening(app)));
                OGaltaNiaBlob blob = NewFile(app, "j29-" + m_sRun + ".txt", "Minutes of the meeting.");

                // An empty string from SendCallToConvertToPdf means the request was accepted; the
                // conversion finishes later, so the item's BOL8 field is polled until it reads
                // "1".
                Assert.Equal("", DornenoGlobal.SendCallToConvertToPdf(app, blob.ItemKey, "", "tester", false, false, false));
                Assert.True(WaitFor(() => app.Item.QueryField("BOL8", blob.ItemKey) == "1"));
                Assert.True(File.Exists(Path.ChangeExtension(blob.LocalPath, ".pdf")));
                var call = (IPDFConvertorServiceCall)Activator.GetObject(typeof(IPDFConvertorServiceCall), "tcp://127.0.0.1:" + app.Config.PdfConvertorServiceTcpChannel + "/" + DornenoGlobal.PDFCONVERTOR_URI);
                Assert.Equal(EvvaLioWorker.CONVERTED, call.GetConversionStatus(blob.ItemKey));

                using (Stream pdf = blob.GetPdfStream())
                    Assert.Equal("%PDF", new StreamReader(pdf).ReadToEnd().Substring(0, 4));
            }
            finally
            {
                End(worker);
            }
        }

        [Fact]
        public void MissingFileIsReportedByTheStatus()
        {
            App app = ItemModelTests.NewApp();
            OGaltaNiaBlob blob = NewFile(app, "gone-" + m_sRun + ".txt", "x");
            File.Delete(blob.LocalPath);
            EvvaLioCall call = new EvvaLioCall();
            using (EvvaLioWorker worker = new EvvaLioWorker(app))
            {
                worker.Start();
                call.SendCall(blob.ItemKey, "", "tester", false, false);
                // Any other status is mapped to null, so WaitFor keeps polling until an Error
                // status appears, for at most 10 seconds.
                string status = WaitFor(() => call.GetConversionStatus(blob.ItemKey).StartsWith("Error") ? call.GetConversionStatus(blob.ItemKey) : null, 10);
                Assert.Equal(EvvaLioWorker.ERROR + "file not found: " + blob.LocalPath, status);
            }
            Assert.Equal("0", app.Item.QueryField("BOL8", blob.ItemKey));
            Assert.Equal("", call.GetConversionStatus(blob.ItemKey)); // no worker: no status
        }
    }
}

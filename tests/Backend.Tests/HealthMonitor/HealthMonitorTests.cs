/*
 * Starts a separate API process on a free loopback port, lays out a temporary Web folder with two
 * application folders, a settings file and an applicationHost.config, and points WebAPIClient at
 * that process. The health monitor tasks under test then call it, and each test reads back the
 * requests it logged to received.jsonl. Every test first takes the log's current line count and
 * then reads only the lines after it, so calls made by earlier tests in the shared fixture do not
 * count. Dispose puts back the registry ServerId, stops the process and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Dorneno.HealthMonitor.BackgroundService;
using Dorneno.HealthMonitor.Common;
using Dorneno.HealthMonitorService.Common;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Backend.Tests.HealthMonitor
{
    /// <summary>
    /// Runs the HealthMonitor API stand-in (stubs/HealthMonitorApi, built with the solution) on a
    /// free port, and lays out a portal and a StUF web application for the IIS stand-in.
    /// </summary>
    public sealed class HealthMonitorApiFixture : IDisposable
    {
        /// <summary>
        /// Subkey of HKEY_LOCAL_MACHINE that DeleteValue opens, creating it if it is absent.
        /// </summary>
        public const string RegistryKeyPath = @"SOFTWARE\Dorneno\HealthMonitor";
        private readonly Process _api;
        /// <summary>
        /// ServerId as it was before any test ran, or null if it was absent; Dispose either writes
        /// it back or deletes the value.
        /// </summary>
        private readonly object _savedServerId;
        /// <summary>
        /// A unique folder for each fixture instance, passed to the API process as its third
        /// argument; it holds the Web layout and the received.jsonl log.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "hm-tests-" + Guid.NewGuid().ToString("N"));

        public HealthMonitorApiFixture()
        {
            // Walks up from the test binary folder one parent at a time until the executable turns
            // up; GetDirectoryName returns null past the root, which ends the loop.
            string dir = AppDomain.CurrentDomain.BaseDirectory, exe = null;
            for (; dir != null && exe == null; dir = Path.GetDirectoryName(dir))
                if (File.Exists(Path.Combine(dir, "stubs/HealthMonitorApi/bin/Debug/HealthMonitorApi.exe")))
                    exe = Path.Combine(dir, "stubs/HealthMonitorApi/bin/Debug/HealthMonitorApi.exe");
            if (exe == null)
                throw new FileNotFoundException("stubs/HealthMonitorApi/bin/Debug/HealthMonitorApi.exe not built");
            // Binding to port 0 lets the OS choose a free port, and the probe is stopped at once
            // so the API process can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            _api = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {port} \"{Path.Combine(Path.GetDirectoryName(exe), "hm-data.json")}\" \"{Root}\"") { UseShellExecute = false });
            // Polls up to 80 times at 250 ms, about 20 seconds; if the port never opens, the
            // constructor carries on and the first request is the one that fails.
            for (int i = 0; i < 80 && !PortOpen(port); i++)
                Thread.Sleep(250);

            string web = Path.Combine(Root, "Web");
            // For each entry the folder is created and the IniParser assembly is copied in under
            // the DLL name, so a file with a version resource exists there; J02 compares the
            // portal's reported version with this assembly's FileVersion.
            foreach (var app in new[] { "DornenoPortal/bin/Dorneno.Portal.dll", "StUF/bin/Dorneno.StUF.dll" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(web, app)));
                File.Copy(typeof(IniParser).Assembly.Location, Path.Combine(web, app));
            }
            // J01 expects the 1234 prefix of this file name to be the instance number sent to
            // /api/CloudConfig.
            File.WriteAllText(Path.Combine(web, "1234_Settings.xml"), "<settings />");
            // Two pools and two applications under site 1, whose physical paths match the folders
            // created above.
            File.WriteAllText(Path.Combine(web, "applicationHost.config"),
                "<configuration><system.applicationHost><applicationPools><add name='Portal' /><add name='StUF' /></applicationPools><sites><site name='Default' id='1'>" +
                "<application path='/DornenoPortal' applicationPool='Portal'><virtualDirectory path='/' physicalPath='DornenoPortal' /></application>" +
                "<application path='/StUF' applicationPool='StUF'><virtualDirectory path='/' physicalPath='StUF' /></application>" +
                "</site></sites></system.applicationHost></configuration>");
            // Process-wide setting naming the file just written; Dispose does not clear it.
            Environment.SetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG", Path.Combine(web, "applicationHost.config"));

            var client = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            // Replaces the static client, so later calls made through WebAPIClient go to the local
            // port and ask for JSON.
            WebAPIClient.Client = client;
            // Read here, before any test deletes or rewrites it.
            _savedServerId = RegistryHelper.GetRegistryValue("ServerId");
        }

        /// <summary>
        /// A successful connect means the API is listening, and a refused connection surfaces as
        /// SocketException.
        /// </summary>
        private static bool PortOpen(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>The requests the stand-in has received since line <paramref name="from"/>.</summary>
        public List<JObject> Received(int from = 0)
        {
            string file = Path.Combine(Root, "received.jsonl");
            // The log holds one JSON object per line, and Skip(from) drops the lines already
            // counted; while nothing has been logged the file is missing, so the result is an
            // empty list and Received().Count is 0.
            return File.Exists(file) ? File.ReadAllLines(file).Skip(from).Select(JObject.Parse).ToList() : new List<JObject>();
        }

        public static void DeleteValue(string name)
        {
            // CreateSubKey opens or creates the key, and passing false makes deleting an absent
            // value a no-op.
            using (var key = Registry.LocalMachine.CreateSubKey(RegistryKeyPath))
                key.DeleteValue(name, false);
        }

        public void Dispose()
        {
            // Clears the interval written by the batch-counter test.
            DeleteValue("ServerCountersInterval");
            if (_savedServerId != null) RegistryHelper.SetRegistryValue("ServerId", _savedServerId);
            else DeleteValue("ServerId");
            // Kill throws InvalidOperationException if the process has already exited, and that
            // case is ignored.
            try { _api.Kill(); } catch (InvalidOperationException) { }
            Directory.Delete(Root, true);
        }
    }

    public class HealthMonitorTests : IClassFixture<HealthMonitorApiFixture>
    {
        private readonly HealthMonitorApiFixture _api;

        public HealthMonitorTests(HealthMonitorApiFixture api)
        {
            _api = api;
        }

        [Fact] // J01
        public void StartRegistersServerWithCustomerFromStufThenOnlyUpdatesIt()
        {
            // With no ServerId stored, detection has to register a new server with a POST.
            HealthMonitorApiFixture.DeleteValue("ServerId");
            int from = _api.Received().Count;
            Assert.True(new DetectCustomer().DetectAndRegisterCustomer());
            Guid serverId = CommonGlobal.ServerId;
            Assert.NotEqual(Guid.Empty, serverId);
            // portal found but no web.config and no BackgroundService ini: the StUF settings file names instance 1234
            var calls = _api.Received(from);
            Assert.Contains(calls, c => (string)c["path"] == "/api/CloudConfig/1234");
            // Last is used because detection may touch /api/server more than once; the final POST
            // carries the CustomerId.
            var register = calls.Last(c => (string)c["path"] == "/api/server" && (string)c["method"] == "POST");
            Assert.Equal("c0ffee00-0000-4000-8000-000000001234", (string)register["body"]["CustomerId"]);

            // Second run, with ServerId now stored: exactly one /api/server call, carrying the
            // same Id, and the global id stays unchanged.
            from = _api.Received().Count;
            Assert.True(new DetectCustomer().DetectAndRegisterCustomer());
            var update = _api.Received(from).Single(c => (string)c["path"] == "/api/server");
            Assert.Equal(serverId, (Guid)update["body"]["Id"]);
            Assert.Equal(serverId, CommonGlobal.ServerId);
        }

        [Fact] // J02
        public void DetectionPostsProductInstancesAndTakesBackTheirIds()
        {
            int from = _api.Received().Count;
            new DetectProductsAndComponents().DoWork();
            // Single requires exactly one ProductInstance request in this window; the chunked flag
            // is what the API logged for that request.
            var post = _api.Received(from).Single(c => (string)c["path"] == "/api/ProductInstance");
            Assert.True((bool)post["chunked"]);
            var dorneno = post["body"].Single(p => (string)p["Description"] == "Dorneno");
            Assert.True((bool)dorneno["IsActive"]);
            Assert.Equal(FileVersionInfo.GetVersionInfo(typeof(IniParser).Assembly.Location).FileVersion, (string)dorneno["Version"]); // the portal's
            Assert.Contains(dorneno["ComponentInstances"], c => (string)c["Name"] == "Portal" && (string)c["State"] == "Running");
            // After the post, the in-memory portal component holds ids returned by the API, and
            // the ASP.NET counter group is linked to the same product instance.
            var portal = ManageInstalledComponents.InstalledComponentInstances.Single(c => c.ProcessName == "DornenoPortal");
            Assert.NotEqual(Guid.Empty, portal.Id);
            Assert.NotEqual(Guid.Empty, portal.ProductInstanceId);
            Assert.Contains(MonitorCustomPerformanceCounters.CategoryGroups, g => g.CategoryName == "ASP.NET" && g.ProductInstanceId == portal.ProductInstanceId);
        }

        [Fact] // J03
        public void DiskSpaceCountersArePosted()
        {
            int from = _api.Received().Count;
            new MonitorServerDiskSpace().DoWork();
            // Every disk counter is in the DiskSpace category, and the root "/" reports a
            // percentage in (0, 100].
            var counters = _api.Received(from).Single(c => (string)c["path"] == "/api/Counter")["body"];
            Assert.All(counters, c => Assert.Equal("DiskSpace", (string)c["CategoryName"]));
            Assert.Contains(counters, c => (string)c["Name"] == "/" && (double)c["Value"] > 0 && (double)c["Value"] <= 100);
        }

        [Fact]
        public void ServerCountersAreSentOncePerFiveMinuteBatch()
        {
            // 300 / 150 gives 2 samples a batch, so the first DoWork only samples and sends
            // nothing, and the second sends one batch.
            RegistryHelper.SetRegistryValue("ServerCountersInterval", 150); // 300 / 150 = 2 samples a batch
            var task = new MonitorServerPerformanceCounters();
            Assert.Equal(150, task.Interval);
            int from = _api.Received().Count;
            task.DoWork();
            Assert.DoesNotContain(_api.Received(from), c => (string)c["path"] == "/api/Counter");
            task.DoWork();
            var batch = _api.Received(from).Single(c => (string)c["path"] == "/api/Counter")["body"];
            // Checks both the names and their order within the batch.
            Assert.Equal(new[] { "DiskUsage", "CPUUsage", "MemoryUsage" }, batch.Select(c => (string)c["Name"]));
            Assert.All(batch, c => Assert.Equal("Processor", (string)c["CategoryName"]));
        }

        [Fact]
        public void IniParserReadsTheOdbcMySqlConnectString()
        {
            string ini = Path.Combine(_api.Root, "DornenoAdmin.ini");
            // Both sections have a CONNECT key; the lookup below changes the case of both section
            // and key, and has to skip [Other] and the comment line and keep the braced password
            // that holds ";" and "=".
            File.WriteAllText(ini, "[Other]\nCONNECT=x\n\n[DornenoAdmin]\n; comment\nconnect = Driver={MySQL ODBC 8.0 Driver};Server=db.local;Port=3307;Database=dorneno;Uid=app;Pwd={p;w=d}\n");
            var parser = new IniParser();
            string cs = parser.GetSetting("dornenoadmin", "CONNECT", ini);
            // Greater than 0, not >= 0, so "MySQL" has to appear after the start of the string.
            Assert.True(cs.IndexOf("MySQL") > 0);
            string server = "", db = "", user = "", pwd = "";
            parser.ParseMySqlOdbcConnectionString(cs, ref server, ref db, ref user, ref pwd);
            Assert.Equal(new[] { "db.local", "dorneno", "app", "p;w=d" }, new[] { server, db, user, pwd });
            // A missing key gives an empty string rather than null.
            Assert.Equal(string.Empty, parser.GetSetting("DornenoAdmin", "MISSING", ini));
        }

        [Fact]
        public void IniParserReadsSqlServerAndOracleOleDbStrings()
        {
            var parser = new IniParser();
            string server = "", db = "", user = "", pwd = "";
            parser.ParseSqlServerConnectionString("Provider=SQLOLEDB.1;Data Source=sql01;Initial Catalog=Dorneno;User ID=sa;Password=x", ref server, ref db, ref user, ref pwd);
            Assert.Equal(new[] { "sql01", "Dorneno", "sa", "x" }, new[] { server, db, user, pwd });
            // Oracle's Data Source lands in db, not in server, which is why server is left out of
            // the check.
            parser.ParseOracleConnectionString("Provider=OraOLEDB.Oracle;Data Source=ORCL;User ID=scott;Password=tiger", ref server, ref db, ref user, ref pwd);
            Assert.Equal(new[] { "ORCL", "scott", "tiger" }, new[] { db, user, pwd });
        }
    }
}

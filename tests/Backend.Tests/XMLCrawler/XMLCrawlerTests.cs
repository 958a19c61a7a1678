/*
 * Tests the XML import crawler service and its XSLT extension against the test database. A service
 * run under mono-service must log a licence refusal. Crawlers built from a configuration file are
 * fed XML and CSV files, then checked for the items they store and for where they move each file.
 * A crawler with no template must import a file as it is, with its macros replaced. The
 * extension's lookup and postcode calls are checked directly. Each test instance has its own
 * temporary work directory, which Dispose removes, and a short random id that keeps its file
 * names, parent keys and department codes apart from other runs.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using BAG.Client;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;
using Xunit;

namespace Backend.Tests.XMLCrawler
{
    // 016 XML import service with 033's XSLT extension, on the test database of .ci/services/mariadb.sh.
    public class XMLCrawlerTests : IDisposable
    {
        /// <summary>
        /// This folder holds the CrawlConfig.xml format text, copied beside the test assembly.
        /// </summary>
        private static readonly string DataDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "XMLCrawler");
        private readonly string m_sWork = Path.Combine(Path.GetTempPath(), "xmlcrawler-test-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Eight hex characters of a fresh Guid go into file names, parent keys and codes, so rows
        /// left by earlier runs never match these queries.
        /// </summary>
        private readonly string m_sId = Guid.NewGuid().ToString("N").Substring(0, 8);

        public void Dispose()
        {
            if (Directory.Exists(m_sWork))
                Directory.Delete(m_sWork, true);
        }

        private static DataTable Items(App app, string parentKey)
        {
            // Rows are sorted by TEXT1, and the CSV checks rely on that order when they index rows
            // 1 and 2.
            return ParamSql.Query(app, "SELECT * FROM ITEM WHERE IT_PARENT_KEY = @p0 ORDER BY TEXT1", parentKey);
        }

        private static IGaltaNiaDocument Document(App app)
        {
            // The DOCUMENT implementation is created from its type name and bound to the App
            // before use.
            IGaltaNiaDocument doc = (IGaltaNiaDocument)GaltaNia.GetIGaltaNiaFromType("DOCUMENT");
            doc.Application = app;
            return doc;
        }

        // a department item that GetLookupValue finds by its TEXT1
        private static string NewDepartment(App app, string code)
        {
            XmlDocument xml = new XmlDocument();
            xml.LoadXml("<ITEM ITEMTYPE_KEY='DEPT' IT_PARENT_KEY='XMLCRAWLER-DEPT'><TEXT1>" + code + "</TEXT1></ITEM>");
            // Import returns the number of items stored, so exactly one item must exist before its
            // key is read back by code.
            Assert.Equal(1, Document(app).Xml.Import(xml));
            return ParamSql.First(app, "SELECT ITEM_KEY FROM ITEM WHERE IT_PARENT_KEY = 'XMLCRAWLER-DEPT' AND TEXT1 = @p0", code);
        }

        [Fact] // J11
        public void ServiceStartedWithMonoServiceLogsTheRefusal()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // This walks up from the test output directory to the folder that holds Backend.sln.
            while (!File.Exists(Path.Combine(root, "Backend.sln")))
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            string exeDir = Path.Combine(root, "016_XMLCrawler", "bin", "Debug");
            // This is the service's log for today. Its size before the start marks where this
            // run's output begins.
            string log = Path.Combine(exeDir, "LogFile", "Dorneno-DECOSXMLIMPORTSERVICE-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            long before = File.Exists(log) ? new FileInfo(log).Length : 0;

            // --no-daemon keeps the service attached to this process so it can be killed. The lock
            // file sits beside the work directory and carries its unique name.
            ProcessStartInfo psi = new ProcessStartInfo("mono-service", "--no-daemon -d:" + exeDir + " -l:" + m_sWork + ".lock " + Path.Combine(exeDir, "XMLCrawler.exe")) { UseShellExecute = false };
            // MONO_IOMAP=all lets Mono match paths regardless of letter case and separator style.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            string tail = "";
            using (Process p = Process.Start(psi))
            {
                // The loop polls every 250 ms for at most 120 rounds, about 30 seconds, and stops
                // early once the refusal text appears.
                for (int i = 0; i < 120 && !tail.Contains("licence are not valid"); i++)
                {
                    Thread.Sleep(250);
                    if (File.Exists(log))
                        using (FileStream fs = new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        {
                            // Reading starts at the size recorded before launch, so only this
                            // run's lines are searched. The stream is opened with ReadWrite
                            // sharing because the service still holds the log open for writing.
                            fs.Seek(before, SeekOrigin.Begin);
                            tail = new StreamReader(fs).ReadToEnd();
                        }
                }
                // The service is killed whether or not the refusal was seen, so it never outlives
                // the test.
                p.Kill();
            }
            Assert.Contains("Both Barcode and Sim form licence are not valid.", tail);
            // After the refusal, no line may report a valid licence.
            Assert.DoesNotContain("License is valid", tail);
        }

        [Fact] // J12
        public void CrawlerImportsXmlAndCsvAndMovesTheFiles()
        {
            App app = new App(App.GetDornenoAdminIniPath());
            // This creates the department that the CSV's dept column names, so GetLookupValue can
            // return its key.
            string dept = NewDepartment(app, "D" + m_sId);
            // The postcode answer is cached for house number 7. The second CSV record uses 7a and
            // is expected to get the same street and city.
            ClientCache.Set(new PostcodeResult { Street = "Damrak", City = "Amsterdam" }, "1011 AB", 7);

            XmlDocument config = new XmlDocument();
            // The configuration text is a format string: {0} becomes the work directory and {1}
            // the data directory.
            config.LoadXml(string.Format(File.ReadAllText(Path.Combine(DataDir, "CrawlConfig.xml")), m_sWork, DataDir));
            Directory.CreateDirectory(Path.Combine(m_sWork, "in-xml"));
            Directory.CreateDirectory(Path.Combine(m_sWork, "in-csv"));
            NameValueCollection settings = new NameValueCollection();
            // There is one crawler per Crawl node. Files are picked up without any further start
            // call, and the crawlers keep running until Abort in the finally block.
            Crawler[] crawlers = config.SelectNodes("//Crawl").Cast<XmlNode>().Select(n => new Crawler(n, app, null, settings)).ToArray();
            try
            {
                string order = "<order><kind>{0}</kind><title>{1}</title><date>2024-05-01</date></order>";
                File.WriteAllText(Path.Combine(m_sWork, "in-xml", "order-" + m_sId + ".xml"), string.Format(order, "goods", "Chairs"));
                File.WriteAllText(Path.Combine(m_sWork, "in-xml", "permit-" + m_sId + ".xml"), string.Format(order, "Permit", "Terrace"));
                // This order has no title or date. It must end up in the failed folder, and no
                // item may be stored for it.
                File.WriteAllText(Path.Combine(m_sWork, "in-xml", "bad-" + m_sId + ".xml"), "<order><kind>goods</kind></order>");
                // There are three records. The first has the cached house number, the second has
                // 7a, and the third has house x and an unknown department.
                File.WriteAllText(Path.Combine(m_sWork, "in-csv", "addr-" + m_sId + ".csv"),
                    "name;zip;house;dept\nAnna;1011 AB;7;D" + m_sId + "\nBob;1011 AB;7a;D" + m_sId + "\nCees;1011 AB;x;none\n");

                // The wait lasts up to 240 rounds of 250 ms, about a minute, until no file is left
                // under any in- folder.
                for (int i = 0; i < 240 && Directory.GetFiles(m_sWork, "*.*", SearchOption.AllDirectories).Count(f => f.Contains("/in-")) > 0; i++)
                    Thread.Sleep(250);
            }
            finally
            {
                // Abort runs in finally, so the crawlers stop even when the wait throws.
                foreach (Crawler c in crawlers)
                    c.Abort();
            }

            // The three backups are the two good orders and the CSV. As the prefix checks show,
            // each backup name is the input name followed by a suffix.
            string[] backup = Directory.GetFiles(Path.Combine(m_sWork, "backup")).Select(Path.GetFileName).ToArray();
            Assert.Equal(3, backup.Length);
            Assert.Contains(backup, f => f.StartsWith("order-" + m_sId + "-") && f.EndsWith(".xml"));
            Assert.Contains(backup, f => f.StartsWith("addr-" + m_sId + "-") && f.EndsWith(".csv"));
            Assert.StartsWith("bad-" + m_sId + "-", Path.GetFileName(Directory.GetFiles(Path.Combine(m_sWork, "failed")).Single()));
            Assert.Empty(Items(app, "bad-" + m_sId).Rows);

            DataRow ordered = Items(app, "order-" + m_sId).Rows.Cast<DataRow>().Single();
            // The goods kind is stored as order in TEXT2, the date text becomes a DateTime, and
            // the creator is recorded as the service name.
            Assert.Equal(new object[] { "Chairs", "order", new DateTime(2024, 5, 1), "DECOSXMLCRAWLERSERVICE" },
                new[] { ordered["TEXT1"], ordered["TEXT2"], ordered["DOCUMENT_DATE"], ordered["ITEM_CREATED_BY"] });
            Assert.Equal("permit", Items(app, "permit-" + m_sId).Rows[0]["TEXT2"]); // the IF template

            // CsvSplitCount 2: three records are imported as chunks of 2 and 1 (NUM1); street and
            // city from the postcode lookup, TEXT4 the department's key (GetLookupValue)
            DataRow[] rows = Items(app, "addr-" + m_sId).Rows.Cast<DataRow>().ToArray();
            Assert.Equal(new[] { "Anna", "Bob", "Cees" }, rows.Select(r => r["TEXT1"]));
            Assert.Equal(new[] { 2m, 2m, 1m }, rows.Select(r => (decimal)r["NUM1"]));
            // The second record, with house 7a, still gets the street and city cached for house 7.
            // Its TEXT4 holds the key of the department created at the start.
            Assert.Equal(new object[] { "Damrak", "Amsterdam", dept }, new[] { rows[1]["TEXT2"], rows[1]["TEXT3"], rows[1]["TEXT4"] });
            // The third record's house x and unknown department leave both its city and its
            // department NULL.
            Assert.Equal(new object[] { DBNull.Value, DBNull.Value }, new[] { rows[2]["TEXT3"], rows[2]["TEXT4"] });
        }

        [Fact] // J12 with the no-template placeholder: the file is imported as it is, its macros replaced
        public void CrawlerWithoutTemplateImportsTheFileItself()
        {
            App app = new App(App.GetDornenoAdminIniPath());
            XmlDocument config = new XmlDocument();
            // The configuration is built inline, with backup and failed folders under the work
            // directory and the no-template placeholder as the only template.
            config.LoadXml(string.Format("<Crawl Directory='{0}/in-nt' BackupDirectory='{0}/backup' FailedDirectory='{0}/failed' DisableFileSysWatch='1'><Template><Default>%NOTEMPLATE%</Default></Template></Crawl>", m_sWork));
            Directory.CreateDirectory(Path.Combine(m_sWork, "in-nt"));
            Crawler crawler = new Crawler(config.DocumentElement, app, null, new NameValueCollection { ["TRASFORM_IN_IMPORTSERVICE"] = "true" });
            try
            {
                // The macros are replaced before import. As the final assertion shows, %XMLPATH%
                // becomes the file's folder, and the item is found under the file name without its
                // extension.
                File.WriteAllText(Path.Combine(m_sWork, "in-nt", "nt-" + m_sId + ".xml"), "<ITEMS><ITEM ITEMTYPE_KEY='DOCUMENT' IT_PARENT_KEY='%XMLNAME%'><TEXT1>%XMLPATH%</TEXT1></ITEM></ITEMS>");
                // The wait runs up to about a minute, until the input folder is empty.
                for (int i = 0; i < 240 && Directory.GetFiles(Path.Combine(m_sWork, "in-nt")).Length > 0; i++)
                    Thread.Sleep(250);
            }
            finally
            {
                crawler.Abort();
            }
            Assert.Equal(Path.Combine(m_sWork, "in-nt"), Items(app, "nt-" + m_sId).Rows.Cast<DataRow>().Single()["TEXT1"]);
        }

        [Fact]
        public void ExtensionAnswersLookupAndPostcodeCalls()
        {
            App app = new App(App.GetDornenoAdminIniPath());
            string dept = NewDepartment(app, "E" + m_sId);
            var ext = new XMLCrawlerExtension.XMLCrawlerXslExtension();

            // The field name is matched regardless of letter case, so text1 finds the item by its
            // TEXT1.
            Assert.Equal(dept, ext.GetLookupValue("XMLCRAWLER-DEPT", "E" + m_sId, "text1"));
            // A field argument that is not a plain field name gives "" rather than a match.
            Assert.Equal("", ext.GetLookupValue("XMLCRAWLER-DEPT", "E" + m_sId, "TEXT1 OR 1=1"));
            Assert.Equal("", ext.GetLookupValue("XMLCRAWLER-DEPT", "nothing", "TEXT1"));

            ClientCache.Set(new PostcodeResult { Street = "Rokin", City = "Amsterdam" }, "1012 KK", 12);
            Assert.Equal("Rokin", ext.StreetName("1012 KK", "12"));
            // The house number 12-2 still matches the entry cached for house 12.
            Assert.Equal("Amsterdam", ext.CityName("1012 KK", "12-2"));
            // not cached: the real call stops at Token.Generate (001's hidden key), answered with ""
            Assert.Equal("", ext.CityName("1012 KK", "14"));
        }
    }
}

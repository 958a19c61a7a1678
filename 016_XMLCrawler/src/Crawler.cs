/*
 * Watches a configured directory for XML or CSV files, queues their full paths, and imports each
 * one on a dedicated background thread through the document object returned by
 * CreateIGaltaNiaDocument. The constructor reads settings from an XmlNode, builds a per-instance
 * temp folder, compiles the default stylesheet, starts a file system watcher and then starts the
 * processing thread. That thread peeks at the queue head and checks the database connection. It
 * then runs ProcessFile (CSV is first split into XML chunks), moves the file to the backup or
 * failed folder, and dequeues it. When the queue is empty it rescans the directory, and Abort
 * stops the watcher and clears the queue so the thread can exit.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Threading;
using System.Collections;
using LumenWorks.Framework.IO.Csv;
using System.Reflection;
using System.Diagnostics;
using System.Collections.Generic;
using System.Xml.Xsl;
using System.Xml.Schema;
using Dorneno.DornenoDoc;
using Dorneno.ErrorHandling;
using System.IO.Abstractions;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Collections.Specialized;
using System.Configuration;
using System.Xml.XPath;

public class Crawler
{
    /// <summary>
    /// Chosen in InitializeDirectories: any CSV attribute on the crawl node, whatever its value,
    /// selects CSV, otherwise XML. The format drives both the watcher filter and the ManualCrawl
    /// search pattern.
    /// </summary>
    public enum DornenoImportFileFormat
    {
        XML = 1,
        CSV = 2
    }

    #region Properties

    /// <summary>
    /// Crawl configuration node. It is read again long after construction by GetXslPath,
    /// GetTemplate, ManualCrawl and CheckTime, so its Template children and attributes must stay in
    /// place.
    /// </summary>
    public XmlNode xnNode;

    #endregion

    #region private members

    public string DirectoryWatch = "";
    private IFileSystemWatcher m_Watch;
    private Dorneno.DornenoApp.App m_App;
    /// <summary>
    /// Holds full file paths and is only used through the ThreadSafeQueue wrapper. The head entry
    /// stays queued while it is being processed, which lets UpdateFileQueue ignore repeat events
    /// for that file.
    /// </summary>
    private Queue m_Queue;
    private Queue ThreadSafeQueue;
    private Thread m_ProcessThread;
    /// <summary>
    /// Set only by Abort and read by the processing thread, which checks it only after its inner
    /// loop ends.
    /// </summary>
    private bool m_Abort;
    /// <summary>
    /// Controls the processing thread's inner loop. CheckTime sets it from the time window, and the
    /// empty-queue branch sets it to whether a rescan queued anything.
    /// </summary>
    private bool keepProcessing = true;
    private bool DisableFileSystemWatcher;
    private bool _watchSubDir;
    private DornenoImportFileFormat m_Format = DornenoImportFileFormat.XML;
    private bool m_bHasCSVHeaders = true;
    private string m_sBackupDirectory = string.Empty;
    private char delimiter = ',';
    private string csvSplitCount = string.Empty;
    /// <summary>
    /// Milliseconds to sleep before each queued file. It is 0 when WaitInterval is missing or does
    /// not parse, so there is no delay.
    /// </summary>
    private int waitInterval;
    private string currentTime = "";
    private string runTime = "";
    /// <summary>
    /// Starts at 0, so with no Time attribute processing is always allowed. Without that attribute
    /// CheckTime keeps whatever value is already here.
    /// </summary>
    private int timePos;
    /// <summary>
    /// Shared validation result: ValidateXML clears it and XmlValidationEventHandler appends each
    /// schema message to it. Only one validation can use it at a time.
    /// </summary>
    private string errorMessage = string.Empty;
    private string failedDirectory = string.Empty;
    private string uniqueIdentity = string.Empty;
    /// <summary>
    /// BaseDirectory\Temp\&lt;new GUID&gt; for each instance, so two crawlers never share scratch
    /// files. Files left here are moved along with the crawled file by MoveCrawlFile.
    /// </summary>
    private string tempDirectory = string.Empty;
    private string inputSchemaFile = string.Empty;
    private string tmpFilePath = string.Empty;

    #endregion

    #region Constants

    private const string DEFAULT_SCHEMA_FILE_NAME = "xis";
    private const string SCHEMA_FILE_EXTENSION = ".xsd";
    private const string DEFAULT_SCHEMA_PATH = "Schema";
    private const string XSLFILE_PATH = "XSL";
    private const string DECOSXMLSERVICE = "DECOSXMLCRAWLERSERVICE";
    /// <summary>
    /// A template value equal to this marker means the file is imported as it is, without an XSL
    /// transform.
    /// </summary>
    private const string NOTEMPLATE = "%NOTEMPLATE%";
    internal const string TEMP_PATH = "Temp";

    #endregion

    #region Public Member Methods
    /// <summary>
    /// Static, so it is shared by every Crawler in the process: imports from different crawlers run
    /// one at a time.
    /// </summary>
    private static object syncRoot = new object();
    /// <summary>
    /// Compiled once from the DEFAULT template. It is null when that path is empty or NOTEMPLATE,
    /// and TransformXML then compiles a stylesheet on each call.
    /// </summary>
    private XslCompiledTransform transform;
    private readonly IFileSystem _fileSystem;
    private NameValueCollection _appSettings;

    public bool revert = false;

    /// <summary>
    /// The file system and settings can be injected; when they are null the real file system and
    /// ConfigurationManager.AppSettings are used. The order of steps matters: InitializeDirectories
    /// must set DirectoryWatch and m_Format before the watcher is built, and the thread starts last
    /// so it sees every field already set.
    /// </summary>
    public Crawler(XmlNode xnCrawl, Dorneno.DornenoApp.App app, IFileSystem fileSystem = null, NameValueCollection appSettings = null)
    {
        _fileSystem = fileSystem ?? new FileSystem();
        _appSettings = appSettings ?? ConfigurationManager.AppSettings;

        xnNode = xnCrawl;
        m_Queue = new Queue();
        ThreadSafeQueue = Queue.Synchronized(m_Queue);
        Trace.WriteLine("New crawler initialized");

        m_App = app;

        InitializeDirectories(xnCrawl);

        Trace.WriteLine("Xsl file path: " + GetXslPath());
        transform = CreateXsltTransformObject(GetXslPath());

        // DisableFileSysWatch="1" skips creating the watcher. Files are then found only by the
        // ManualCrawl rescans the processing thread runs when its queue is empty.
        if (xnCrawl.Attributes["DisableFileSysWatch"] != null && string.Compare(xnCrawl.Attributes["DisableFileSysWatch"].Value, "1") == 0)
        {
            DisableFileSystemWatcher = true;
        }
        InitializeFileSystemWatcher();

        m_ProcessThread = new Thread(ProcessThread);
        m_ProcessThread.Start();
    }

    /// <summary>
    /// Handlers are detached before Dispose so no late event can enqueue a path. Clearing the queue
    /// sends the thread into its empty-queue branch, where m_Abort turns keepProcessing false and
    /// the outer loop breaks. A file already being processed finishes first.
    /// </summary>
    public void Abort()
    {
        m_Abort = true;
        if (m_Watch != null)
        {
            m_Watch.EnableRaisingEvents = false;
            m_Watch.Changed -= m_Watch_Created;
            m_Watch.Error -= WatcherError;
            m_Watch.Dispose();
            m_Watch = null;
        }
        if (ThreadSafeQueue != null)
        {
            ThreadSafeQueue.Clear();
        }
    }

    private void InitializeDirectories(XmlNode xnCrawl)
    {
        // Without a Directory attribute nothing below runs. DirectoryWatch and tempDirectory stay
        // empty, and ManualCrawl then does nothing.
        if (xnCrawl.Attributes != null && xnCrawl.Attributes["Directory"] != null)
        {
            string dirName = xnCrawl.Attributes["Directory"].Value;
            DirectoryWatch = dirName;

            uniqueIdentity = Guid.NewGuid().ToString();
            tempDirectory = _fileSystem.Path.Combine(_fileSystem.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, TEMP_PATH), uniqueIdentity);

            if (xnCrawl.Attributes["CSV"] != null)
            {
                m_Format = DornenoImportFileFormat.CSV;
            }

            // Compared case-insensitively, so "true" and "TRUE" both mean the first row is data
            // and columns are named col0, col1 and so on.
            if (xnCrawl.Attributes["CSVNOHEADERS"] != null && string.Compare(xnCrawl.Attributes["CSVNOHEADERS"].Value.ToUpper(), "TRUE") == 0)
            {
                m_bHasCSVHeaders = false;
            }

            if (xnCrawl.Attributes["SchemaFile"] != null && !string.IsNullOrEmpty(xnCrawl.Attributes["SchemaFile"].Value))
            {
                inputSchemaFile = xnCrawl.Attributes["SchemaFile"].Value;
            }

            if (xnCrawl.Attributes["BackupDirectory"] != null && !string.IsNullOrEmpty(xnCrawl.Attributes["BackupDirectory"].Value))
            {
                m_sBackupDirectory = xnCrawl.Attributes["BackupDirectory"].Value;
                if (!_fileSystem.Directory.Exists(m_sBackupDirectory))
                {
                    _fileSystem.Directory.CreateDirectory(m_sBackupDirectory);
                }
            }

            if (xnCrawl.Attributes["FailedDirectory"] != null && !string.IsNullOrEmpty(xnCrawl.Attributes["FailedDirectory"].Value))
            {
                failedDirectory = xnCrawl.Attributes["FailedDirectory"].Value;
                if (!_fileSystem.Directory.Exists(failedDirectory))
                {
                    _fileSystem.Directory.CreateDirectory(failedDirectory);
                }
            }

            if (xnCrawl.Attributes["Delimiter"] != null && !string.IsNullOrEmpty(xnCrawl.Attributes["Delimiter"].Value))
            {
                // Only the first character is kept: a value of "|;" gives the delimiter '|'.
                delimiter = (xnCrawl.Attributes["Delimiter"].Value).ToCharArray(0, xnCrawl.Attributes["Delimiter"].Value.Length)[0];
            }

            if (xnCrawl.Attributes["Sub"] != null && string.Compare(xnCrawl.Attributes["Sub"].Value, "1") == 0)
            {
                _watchSubDir = true;
            }

            if (xnCrawl.Attributes["CsvSplitCount"] != null && !string.IsNullOrEmpty(xnCrawl.Attributes["CsvSplitCount"].Value))
            {
                // Kept as text and parsed for every chunk in TranslateCSVToXmlAndImport, where an
                // unparsable value falls back to 100 rows.
                csvSplitCount = xnCrawl.Attributes["CsvSplitCount"].Value.ToString();
            }

            if (xnCrawl.Attributes["WaitInterval"] != null)
            {
                // TryParse writes 0 on failure, so "abc" leaves no wait between files.
                int.TryParse(xnCrawl.Attributes["WaitInterval"].Value, out waitInterval);
            }

            if(!_fileSystem.Directory.Exists(tempDirectory))
            {
                _fileSystem.Directory.CreateDirectory(tempDirectory);
            }

            if (m_sBackupDirectory.Length > 0)
            {
                Trace.Write(" (backup directory: " + m_sBackupDirectory);
            }
        }
    }

    /// <summary>
    /// Creates a watcher only when none exists and watching is not disabled. Any exception is
    /// logged and swallowed, so construction and ManualCrawl carry on without a watcher.
    /// </summary>
    private void InitializeFileSystemWatcher()
    {
        try
        {
            if (DisableFileSystemWatcher)
            {
                return;
            }

            if (m_Watch == null)
            {
                string fileFilter = GetFileType();
                // The filter is set here and again in WatchFile, which also wires the handlers and
                // starts raising events.
                m_Watch = _fileSystem.FileSystemWatcher.CreateNew(DirectoryWatch);
                m_Watch.Filter = fileFilter;

                if (_watchSubDir)
                {
                    m_Watch.IncludeSubdirectories = true;
                }
                WatchFile(DirectoryWatch, m_Watch);

                Trace.WriteLine("Watching directory " + DirectoryWatch);
            }
        }
        catch (Exception ex)
        {
            // cannot create watcher on this directory
            Trace.WriteLine(ex, "ERROR");
        }
    }

    private string GetFileType()
    {
        switch (m_Format)
        {
            case DornenoImportFileFormat.XML:
                return "*.xml";
            case DornenoImportFileFormat.CSV:
                return "*.csv";
            default:
                return "*.xml";
        }
    }

    /// <summary>
    /// Returns the text of Template's first child only when that child is named DEFAULT in any
    /// case; otherwise it returns empty and no transform is cached. It needs a Template node with
    /// at least one child.
    /// </summary>
    private string GetXslPath()
    {
        XmlNode xTemplate = xnNode.SelectSingleNode("Template");
        if (xTemplate.FirstChild.Name.ToUpper() == "DEFAULT")
        {
            return xTemplate.FirstChild.InnerText;
        }
        else
        {
            return string.Empty;
        }
    }
    
    /// <summary>
    /// Picks the stylesheet for one file. DEFAULT gives the fallback, and each IF child tests an
    /// XPath (TestKey) against the incoming file. Example: &lt;IF TestKey="/doc/type"
    /// TestValue="invoice"&gt;a.xslt&lt;/IF&gt; picks a.xslt when the file has
    /// &lt;doc&gt;&lt;type&gt;INVOICE&lt;/type&gt;&lt;/doc&gt;. The result is "" when there is no
    /// Template node or the chosen file does not exist.
    /// </summary>
    private string GetTemplate(string sXmlFile, XmlNode xnNode)
    {
        string template = "";
        string defaultTemp = "";
        XmlDocument xdCheck = new XmlDocument();

        if (sXmlFile != "")
        {
            try
            {
                using (Stream file = _fileSystem.File.OpenRead(sXmlFile))
                {
                    xdCheck.Load(file);
                }
            }
            catch (XmlException ex)
            {
                // A parse error is only logged and leaves xdCheck empty, so every IF test finds
                // nothing and DEFAULT applies. Other errors, such as I/O failures, are rethrown.
                Trace.WriteLine(ex, "Error");
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex, "Error");
                throw;
            }
        }
        else
        {
            // Gives an empty path a placeholder document, so the XPath tests run against something
            // and simply miss.
            xdCheck.LoadXml("<NO_XML_FILE/>");
        }

        XmlNode xTemplate = xnNode.SelectSingleNode("Template");
        if (xTemplate != null)
        {
            foreach (XmlNode xnTemplate in xTemplate.ChildNodes)
            {
                if (xnTemplate.Name.ToUpper() == "DEFAULT")
                {
                    defaultTemp = xnTemplate.InnerText;
                }
                else if (xnTemplate.Name.ToUpper() == "IF")
                {
                    string testKey = "";
                    string testValue = "";

                    if (xnTemplate.Attributes["TestKey"] != null)
                        testKey = xnTemplate.Attributes["TestKey"].Value;

                    if (xnTemplate.Attributes["TestValue"] != null)
                        testValue = xnTemplate.Attributes["TestValue"].Value;

                    // Values are compared case-insensitively. A later matching IF overwrites an
                    // earlier one, so the last match in document order wins.
                    if (testKey != "" && xdCheck.SelectSingleNode(testKey) != null)
                    {
                        if (xdCheck.SelectSingleNode(testKey).InnerText.ToUpper() == testValue.ToUpper())
                        {
                            template = xnTemplate.InnerText;
                        }
                    }
                }
            }

            if (template == "")
            {
                template = defaultTemp;
            }

            // NOTEMPLATE passes through untouched. A missing file becomes "", which makes
            // ImportXmlFiles return false and the crawled file count as failed.
            if (template != NOTEMPLATE && !_fileSystem.File.Exists(template))
            {
                Trace.WriteLine("File not found at " + template, "ERROR");
                template = "";
            }
        }
        return template;
    }

    public void ManualCrawl()
    {
        ManualCrawl(DirectoryWatch);
    }

    /// <summary>
    /// Queues every matching file in the directory (subfolders too when Sub="1"). Only when nothing
    /// is found does it try to bring the watcher back. Errors such as a missing directory are
    /// logged and swallowed.
    /// </summary>
    private void ManualCrawl(string sDir)
    {
        try
        {
            if (sDir.Length > 0)
            {
                string filter = "*.xml";
                if (m_Format == DornenoImportFileFormat.CSV)
                {
                    filter = "*.csv";
                }
                string[] files = null;
                if (_watchSubDir)
                {
                    // Take(1000) caps each scan. The rest are found by later scans once the queue
                    // drains again.
                    files = _fileSystem.Directory.GetFiles(sDir, filter, SearchOption.AllDirectories).Take(1000).ToArray();
                }
                else
                {
                    files = _fileSystem.Directory.GetFiles(sDir, filter).Take(1000).ToArray();
                }

                if (files.Length != 0)
                {
                    Trace.WriteLine("Files found : " + files.Length.ToString());
                }

                for (int i = 0; i < files.Length; i++)
                {
                    // Add the file
                    UpdateFileQueue(_fileSystem.Path.GetFullPath(files[i]));
                    GC.Collect();
                }
                GC.Collect();

                // Added this so that the only time we list the files and stuff is at startup
                // also if the files are placed every so often we get errors about the file system folder already in use and the service stops
                // waiting 1 min before starting the watcher seems to be more stable
                if (files.Length == 0)
                {
                    if (xnNode.Attributes["DisableFileSysWatch"] != null && string.Compare(xnNode.Attributes["DisableFileSysWatch"].Value, "1") == 0)
                    {
                        DisableFileSystemWatcher = true;
                    }
                    else
                    {
                        DisableFileSystemWatcher = false;
                    }
                    InitializeFileSystemWatcher();

                    Thread.Sleep(1000);
                }
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Manual crawl failed");
            Trace.WriteLine(ex);
        }
    }

    /// <summary>
    /// Despite the name, WatchFile wires this to Changed events filtered on LastWrite. One write
    /// can raise several events, and UpdateFileQueue drops the duplicates.
    /// </summary>
    internal void m_Watch_Created(object sender, FileSystemEventArgs e)
    {
        try
        {
            UpdateFileQueue(e.FullPath);
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Error Enqueing file :  " + e.FullPath + " eventtype = " + e.ChangeType.ToString());
            Trace.WriteLine(ex);
        }
    }

    #endregion

    #region Private Member Methods

    /// <summary>
    /// Runs for the life of the crawler. Inside the time window it handles the queue head by head,
    /// and when the queue is empty it rescans until nothing new is found. It then sleeps and starts
    /// over, and it leaves only when m_Abort is set.
    /// </summary>
    private void ProcessThread()
    {
        bool bValidDB = true;
        while (true)
        {
            // Outside the window the loop goes straight back to check again. Once inside, the
            // inner loop keeps going across minute boundaries until the queue and the rescans run
            // dry.
            timePos = CheckTime();
            if (timePos >= 0)
            {
                while (keepProcessing)
                {
                    if (ThreadSafeQueue.Count > 0)
                    {
                        if (waitInterval > 0)
                        {
                            Thread.Sleep(waitInterval);
                        }

                        // Peek rather than Dequeue keeps the path queued while it is processed, so
                        // watcher events for the same file are ignored. It is removed only after
                        // the file has been moved.
                        string filename = ThreadSafeQueue.Peek().ToString();
                        Trace.WriteLine("Processing file: " + filename);

                        // Without a connection the file is not dequeued, so the same head file is
                        // retried (after waitInterval) until the connection returns. bValidDB
                        // makes the outage message print once.
                        if (ValidConnection())
                        {
                            bValidDB = true;
                            if (_fileSystem.File.Exists(filename))
                            {
                                Trace.WriteLine("Process started at " + DateTime.Now.ToString("HH:mm"), "INFO");
                                string sError = "";
                                bool IsProcessSuccessful = ProcessFile(filename);

                                // sError is always empty here, so MoveCrawlFile names failures by
                                // timestamp alone.
                                MoveCrawlFile(filename, IsProcessSuccessful, sError);
                            }
                            else
                            {
                                Trace.WriteLine("File does not exist for processing.", "INFO");
                            }

                            // Abort may have cleared the queue while the file was being processed,
                            // so the count is checked before dequeuing.
                            if (ThreadSafeQueue.Count > 0)
                            {
                                ThreadSafeQueue.Dequeue();   // remove from queue
                            }
                        }
                        else
                        {
                            // Well not connect than stuff is skipped.
                            // So best we do is wait a while until we can reconnect
                            if (bValidDB)
                            {
                                bValidDB = false;
                                Trace.WriteLine("Database connection is unavailable, halting processing until it is available");
                                Trace.WriteLine("Used Database connection string=" + MaskConnectionString(m_App.DataConn.ConnectionString));
                            }
                        }

                        GC.Collect();
                    }
                    else
                    {
                        if (!m_Abort)
                        {
                            // An empty queue triggers a rescan. If that finds nothing,
                            // keepProcessing becomes false and the thread falls to the outer
                            // sleep.
                            ManualCrawl();      // trigger a manual crawl if we haven't finished
                            // Processing goes on only if the crawl queued something.
                            keepProcessing = ThreadSafeQueue.Count > 0;
                        }
                        else
                        {
                            keepProcessing = (m_Abort == false);
                        }
                    }
                }
                if (m_Abort)
                {
                    break;
                }
                // Sleeps 1 s between idle rescans, or 30 s when the last connection check failed.
                Thread.Sleep(bValidDB ? 1000 : 30000); // wait 30 seconds after we have a connectionProblem
            }
        }
    }

    /// <summary>
    /// Replaces any password or pwd value, matched case-insensitively, up to the next semicolon.
    /// "$1" keeps the key as written: "Server=s;Password=abc;" becomes "Server=s;Password=*****;".
    /// </summary>
    private static string MaskConnectionString(string connectionString)
    {
        if (string.IsNullOrEmpty(connectionString))
        {
            return connectionString;
        }
        return Regex.Replace(connectionString, @"(password|pwd)\s*=\s*[^;]*", "$1=*****", RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Time holds HH:mm values and is matched by substring against the current minute. With
    /// Time="08:00;17:30", at 17:30 IndexOf gives 6 and processing runs; at 17:31 it gives -1 and
    /// keepProcessing turns false. Any exception is swallowed and the previous timePos is returned.
    /// </summary>
    private int CheckTime()
    {
        try
        {
            if (xnNode != null)
            {
                if (xnNode.Attributes["Time"] != null && !string.IsNullOrEmpty(xnNode.Attributes["Time"].Value))
                {
                    runTime = xnNode.Attributes["Time"].Value.ToString();
                    currentTime = DateTime.Now.ToString("HH:mm");
                    timePos = runTime.IndexOf(currentTime);
                }
                keepProcessing = timePos >= 0;
            }
        }
        catch
        {

        }
        return timePos;
    }

    /// <summary>
    /// Loads XMLCrawlerExtension.dll from the application folder when it exists. It creates the
    /// named type and registers the instance under the namespace URI "Ext-Obj", so stylesheets can
    /// bind a prefix to that URI and call its methods. Failures are only logged and the transform
    /// runs without it.
    /// </summary>
    public void InitializeExtensionObjects(XsltArgumentList arguments)
    {
        const string libraryName = "XMLCrawlerExtension.dll";
        const string objectName = "XMLCrawlerExtension.XMLCrawlerXslExtension";
        const string argumentName = "Ext-Obj";

        try
        {
            if (_fileSystem.File.Exists(_fileSystem.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, libraryName)))
            {
                Trace.WriteLine("Initializing extension object...", "INFO");

                Assembly externalAssembly = Assembly.LoadFile(_fileSystem.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, libraryName));
                object extObj = externalAssembly.CreateInstance(objectName);
                arguments.AddExtensionObject(argumentName, extObj);

                Trace.WriteLine("Extension object initialized successfully.", "INFO");
            }
            else
            {
                Trace.WriteLine(libraryName + " not found.", "ERROR");
            }
        }
        catch (Exception ex)
        {
            Trace.Write(ex);
        }
    }

    /// <summary>
    /// Adds three stylesheet parameters in the empty namespace: the folder and base name of the
    /// file, and tempDirectory as backupPath. For CSV the CSV path is passed, so xmlName is the CSV
    /// name and not the chunk's GUID name.
    /// </summary>
    public void InitializeParameters(XsltArgumentList arguments, string filename)
    {
        try
        {
            Trace.WriteLine("Initializing parameters...", "INFO");

            string directoryPath = _fileSystem.Path.GetDirectoryName(filename);
            string xmlName = _fileSystem.Path.GetFileNameWithoutExtension(filename);

            arguments.AddParam("xmlFolderPath", "", directoryPath);
            arguments.AddParam("xmlName", "", xmlName);
            arguments.AddParam("backupPath", "", tempDirectory);

            Trace.WriteLine("Parameters initialized successfully.", "INFO");
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Failed to initialize parameters: " + ex?.ToString(), "ERROR");
        }
    }

    /// <summary>
    /// Reads the CSV in chunks of csvSplitCount records and builds
    /// &lt;root&gt;&lt;record&gt;…&lt;/record&gt;&lt;/root&gt; for each chunk. Each chunk is saved
    /// under tempDirectory with a GUID name and imported through ImportXmlFiles. The result is
    /// false if any chunk fails or an exception occurs; chunks already imported stay imported.
    /// </summary>
    private bool TranslateCSVToXmlAndImport(string csvFile)
    {
        bool status = true;
        Stream file = null;
        try
        {
            //===== Create the CSV reader.
            Trace.WriteLine("Translating CSV to XML: [" + csvFile + "]");
            file = _fileSystem.File.OpenRead(csvFile);
            // Always read as code page 1252.
            TextReader textReader = new StreamReader(file, Encoding.GetEncoding(1252));
            CsvReader csv = new CsvReader(textReader, m_bHasCSVHeaders, delimiter); // this value is set based on the config file setting for CSV headers.
            int columns = csv.FieldCount;
            string[] width = null;
            if (m_bHasCSVHeaders)
            {
                // Header texts become element names; without headers width stays null and columns
                // are named col0, col1 and so on.
                width = csv.GetFieldHeaders();
            }

            //===== Create XML document.
            XmlDocument xmlDoc = new XmlDocument();

            // Process file in chunks
            while (!csv.EndOfStream)
            {
                int iteration;
                // Example: 250 records with a split count of 100 give chunks of 100, 100 and 50.
                // If the loop makes one more pass after the last record, ReadNextRecord fails at
                // once and the empty root is skipped by the HasChildNodes check.
                bool success = int.TryParse(csvSplitCount, out iteration);
                if (!success)
                {
                    iteration = 100;
                    Trace.WriteLine("Taking default csvSplitCount=100", "INFO");
                }
                xmlDoc.LoadXml("<root/>");
                for (int j = 1; j <= iteration; j++)
                {
                    if (!csv.ReadNextRecord())
                    {
                        break;
                    }
                    XmlNode record = xmlDoc.CreateElement("record");
                    for (int i = 0; i < columns; i++)
                    {
                        String s_ColumnName = "col" + i.ToString();
                        if (width != null)
                        {
                            s_ColumnName = width[i];
                        }

                        // "First Name" becomes "FirstName". A name that is still not a valid XML
                        // name makes CreateElement throw, and the whole CSV then fails through the
                        // catch.
                        s_ColumnName = RemoveWhiteSpace(s_ColumnName);

                        XmlNode node = xmlDoc.CreateElement(s_ColumnName);
                        // Characters XML cannot hold are dropped so the chunk can be saved and
                        // reloaded.
                        node.InnerText = VerifyXmlString(csv[i]);

                        record.AppendChild(node);
                    }
                    xmlDoc.DocumentElement.AppendChild(record);
                }

                if (xmlDoc.DocumentElement.HasChildNodes)
                {
                    string tempXmlFileName = Guid.NewGuid().ToString();
                    string xmlTempPath = _fileSystem.Path.Combine(tempDirectory, tempXmlFileName + ".xml");

                    using (Stream file1 = _fileSystem.File.OpenWrite(xmlTempPath))
                    {
                        xmlDoc.Save(file1);
                    }

                    Trace.WriteLine("CSV to Xml Translation successful.Xml file save at" + tempDirectory, "INFO");

                    XsltArgumentList arguments = new XsltArgumentList();
                    InitializeExtensionObjects(arguments);
                    InitializeParameters(arguments, csvFile);
                    // The && keeps status false once any chunk fails, while the later chunks are
                    // still imported.
                    status = ImportXmlFiles(xmlTempPath, arguments) && status;
                }
            }
            // Removes only the chunk .xml files, and only when all chunks ran. After an exception
            // the chunks stay, and MoveCrawlFile moves them with the CSV.
            DeleteFiles(tempDirectory, "*.xml");
            textReader.Close();
        }
        catch (System.Exception ex)
        {
            Trace.Write(ex);
            status = false;
        }
        finally
        {
            if (file != null)
            {
                file.Close();
            }
        }
        return status;
    }

    /// <summary>
    /// Imports one XML file. The file must exist, be well formed and, when SchemaFile is set, pass
    /// that schema before a template is chosen. It returns true only when the import routine
    /// reports a positive record count.
    /// </summary>
    private bool ImportXmlFiles(string filePath, XsltArgumentList arguments = null)
    {
        if (_fileSystem.File.Exists(filePath) && IsWellformedXML(filePath) && ValidInputXml(filePath))
        {

            string template = GetTemplate(filePath, xnNode);
            Trace.WriteLine("Template for this file: " + template);
            if (!string.IsNullOrEmpty(template))
            {
                // XML files get fresh arguments here; CSV chunks arrive with arguments built from
                // the CSV path.
                if (arguments == null)
                {
                    arguments = new XsltArgumentList();
                    InitializeExtensionObjects(arguments);
                    InitializeParameters(arguments, filePath);
                }

                string xml = string.Empty;
                // With NOTEMPLATE the file is read as it is, and template is cleared so
                // OldImportRoutine sets an empty TransformationFile.
                if (template != NOTEMPLATE)
                {
                    // A failed transform is logged and gives "". That string passes as old format,
                    // fails to load in OldImportRoutine and comes back as -1.
                    xml = TransformXMLFile(filePath, template, arguments);
                }
                else
                {
                    XmlDocument xmlDoc = new XmlDocument();
                    using (Stream file = _fileSystem.File.OpenRead(filePath))
                    {
                        xmlDoc.Load(file);
                    }
                    xml = xmlDoc.OuterXml;
                    template = string.Empty;
                }
                int nImported = -1;
                Trace.WriteLine("Importing started...", "INFO");

                // Macros are replaced after the transform, so they may come from the stylesheet
                // output or from the file itself.
                xml = ReplaceMacro(xml, filePath);

                // The namespace of the transformed root decides the route. Anything other than
                // xis.xsd must validate against its own schema under Schema before
                // NewImportRoutine runs.
                if (IsNewFormat(xml))
                {
                    if (ValidateWithDornenoXsd(xml))
                    {
                        nImported = NewImportRoutine(xml);
                    }
                }
                else
                {
                    Trace.WriteLine("Skipped Dorneno XSD Validation", "INFO");
                    nImported = OldImportRoutine(filePath, xml, template, arguments);
                }

                // Zero and negative counts both count as failure.
                if (nImported > 0)
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Imports with the configured template set on TransformationFile, and always returns the
    /// import count. TRASFORM_IN_IMPORTSERVICE=true imports the already transformed string;
    /// otherwise ImportFile gets the original path and the arguments. Exceptions give -1.
    /// </summary>
    private int OldImportRoutine(string filePath, string xmlString, string template, XsltArgumentList arguments)
    {
        int nImported = -1;
        bool trans = false;
        // TryParse leaves trans false when the setting is missing or not "true"/"false", which
        // selects ImportFile.
        Boolean.TryParse(_appSettings["TRASFORM_IN_IMPORTSERVICE"], out trans);

        try
        {
            Trace.WriteLine("Old import routine started.", "INFO");
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlString);

            Dorneno.GaltaNia.IGaltaNiaDocument dornenoDocument = CreateIGaltaNiaDocument(m_App);
            dornenoDocument.Xml.TransformationFile = template;
            dornenoDocument.Xml.ImportCreatedBy = DECOSXMLSERVICE;

            // Held across all crawler instances while the import call runs.
            lock (syncRoot)
            {
                if (trans)
                {
                    Trace.WriteLine("Calling Import Method", "DEBUG");
                    nImported = dornenoDocument.Xml.Import(xmlDoc);
                }
                else
                {
                    Trace.WriteLine("Calling ImportFile Method", "DEBUG");
                    nImported = dornenoDocument.Xml.ImportFile(filePath, arguments);
                }
            }

            if (nImported > 0)
            {
                Trace.WriteLine("'" + filePath + "' imported successfully. Records imported=" + nImported.ToString(), "INFO");
            }
            else
            {
                Trace.WriteLine("Failed to import '" + filePath + "'.  Error code=" + nImported.ToString(), "WARNING");
            }

        }
        catch (OutOfMemoryException ex)
        {
            Trace.WriteLine(ex);
            Trace.WriteLine("Memory exception occured.. Trying to clear memory... Service will be paused for 5 mins.");
            Thread.Sleep(300 * 1000);
            Trace.WriteLine("Resuming service...");
        }
        catch (Exception ex)
        {
            Trace.Write(ex);
        }
        return nImported;

    }

    /// <summary>
    /// Replaces %XMLPATH% with the file's folder and %XMLNAME% with its name without extension. For
    /// C:\in\a.xml they become "C:\in" and "a". Errors return the input unchanged.
    /// </summary>
    private string ReplaceMacro(string xmlString, string filePath)
    {
        try
        {
            string directoryPath = _fileSystem.Path.GetDirectoryName(filePath);
            string xmlName = _fileSystem.Path.GetFileNameWithoutExtension(filePath);

            if (xmlString.Contains("%XMLPATH%"))
            {
                xmlString = xmlString.Replace("%XMLPATH%", directoryPath);
            }
            if (xmlString.Contains("%XMLNAME%"))
            {
                xmlString = xmlString.Replace("%XMLNAME%", xmlName);
            }
        }
        catch (Exception ex)
        {
            Trace.Write(ex);
        }
        return xmlString;
    }

    /// <summary>
    /// Strips newline, carriage return, tab and space anywhere in the name: " Order\tId " becomes
    /// "OrderId".
    /// </summary>
    private string RemoveWhiteSpace(string elementName)
    {
        string returnString = elementName;
        char[] charAry = { '\n', '\r', '\t', ' ' };
        foreach (char c in charAry)
        {
            returnString = returnString.Replace(c.ToString(), "");
        }
        return returnString;
    }

    /// <summary>
    /// Binds the watcher to the folder, watches last-write changes of the chosen file type, wires
    /// the Changed and Error handlers, then enables events. Failures are logged and leave the
    /// watcher in whatever state it reached.
    /// </summary>
    private void WatchFile(string dirPath, IFileSystemWatcher useWatcher)
    {
        try
        {
            IFileSystemWatcher thisWatcher = useWatcher;

            thisWatcher.Path = dirPath;

            thisWatcher.NotifyFilter = NotifyFilters.LastWrite;

            if (_watchSubDir)
            {
                thisWatcher.IncludeSubdirectories = true;
            }

            // filter the file type (xml / csv)
            thisWatcher.Filter = GetFileType();

            // Add event handlers.
            thisWatcher.Changed += m_Watch_Created;
            thisWatcher.Error += WatcherError;

            // Begin watching.
            thisWatcher.EnableRaisingEvents = true;
            // Applied again after enabling so the value always matches _watchSubDir, even when
            // false.
            thisWatcher.IncludeSubdirectories = _watchSubDir;

            Trace.WriteLine("Watching directory " + dirPath + " where IncludeSubdirectories=" + _watchSubDir, "INFO");
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
        }
    }

    /// <summary>
    /// After a watcher error it waits 5 s, disposes the watcher and sets DisableFileSystemWatcher.
    /// With that flag set InitializeFileSystemWatcher returns at once, so a new watcher is only
    /// created when a later empty ManualCrawl clears the flag.
    /// </summary>
    private void WatcherError(object source, ErrorEventArgs e)
    {
        Exception exp = e.GetException();
        Trace.WriteLine("A FileSystemWatcher error has occurred: " + exp.Message, "ERROR");

        Thread.Sleep(5000);

        DisableFileSystemWatcher = true;
        if (m_Watch == null)
        {
            Trace.WriteLine("Watcher null");
        }
        else
        {
            try
            {
                m_Watch.Dispose();
                m_Watch = null;
            }
            catch
            {
            }
        }

        try
        {
            InitializeFileSystemWatcher();
            Trace.WriteLine("Watcher started again.");
        }
        catch
        {
            Thread.Sleep(5000);
        }
    }

    /// <summary>
    /// Routes by extension, compared case-insensitively: .csv goes through the chunked translation
    /// and .xml straight to ImportXmlFiles. Any other extension returns false, and the file is then
    /// handled as a failure. Virtual, so a subclass can replace the whole per-file step.
    /// </summary>
    public virtual bool ProcessFile(string filePath)
    {
        try
        {
            Trace.WriteLine("Processing of Incoming File started.");
            bool success;
            bool bIsCSV = _fileSystem.Path.GetExtension(filePath).ToUpper() == ".CSV";
            bool bIsXml = _fileSystem.Path.GetExtension(filePath).ToUpper() == ".XML";

            // The read-only flag is cleared first because the file is later deleted after being
            // copied, and a read-only file cannot be deleted.
            RemoveFileReadOnlyAttribute(filePath);

            if (bIsCSV)
            {
                Trace.WriteLine("Translating CSV file to XML and importing..." + filePath, "INFO");
                success = TranslateCSVToXmlAndImport(filePath);
                Trace.WriteLine("Done translating and importing CSV file", "INFO");
                return success;
            }
            else if (bIsXml)
            {
                Trace.WriteLine("Processing of Incoming XML file started." + filePath);
                success = ImportXmlFiles(filePath);
                return success;
            }
        }
        catch (Exception ex)
        {
            Trace.Write(ex);
            // With STOPONEXCEPTION enabled, an exception here aborts the crawler: the watcher is
            // removed and the queue is emptied.
            if (StopOnException() == true)
            {
                Abort();
            }
        }
        return false;
    }

    /// <summary>
    /// Loads the file and returns the transformed XML. Errors are logged and give "".
    /// </summary>
    private string TransformXMLFile(string filePath, string xslFile, XsltArgumentList arguments)
    {
        string xmlData = string.Empty;

        try
        {
            Trace.WriteLine("Transforming XML File. XMLFilePath= " + filePath + " XSLFilePath=" + xslFile, "INFO");

            XmlDocument xmlDoc = new XmlDocument();
            using (Stream file = _fileSystem.File.OpenRead(filePath))
            {
                xmlDoc.Load(file);
            }

            // The cached transform is reused only when the chosen template is the DEFAULT path; IF
            // templates are compiled on each call.
            xmlData = TransformXML(xslFile == GetXslPath() ? transform : null, xmlDoc.OuterXml, xslFile, arguments);

            Trace.WriteLine("Transformation completed successfully.", "INFO");
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
        }
        return xmlData;
    }

    /// <summary>
    /// Compiles the stylesheet from the injected file system, or returns null for a blank path or
    /// NOTEMPLATE.
    /// </summary>
    private XslCompiledTransform CreateXsltTransformObject(string xslFile)
    {
        // An empty or blank path, or no template, returns null, and TransformXML then compiles per call.
        if (string.IsNullOrWhiteSpace(xslFile) || xslFile == NOTEMPLATE)
            return null;

        XslCompiledTransform transform = null;
        transform = new XslCompiledTransform(false);

        XmlUrlResolver resolver = new XmlUrlResolver();
        NetworkCredential myCreds = new NetworkCredential();
        resolver.Credentials = myCreds;
        using (Stream file = _fileSystem.File.OpenRead(xslFile))
        {
            XmlReader reader = XmlReader.Create(file);
            // XsltSettings(true, true) enables the document() function and embedded script. The
            // resolver carries empty credentials for resolving includes and imports.
            transform.Load(reader, new XsltSettings(true, true), resolver);
        }

        return transform;
    }

    /// <summary>
    /// Runs the transform and reloads its output into a document so the result can be returned as a
    /// string. Exceptions are logged and rethrown to the caller.
    /// </summary>
    private string TransformXML(XslCompiledTransform trans, string xmlData, string xslFile, XsltArgumentList arguments)
    {
        string transformedXml = string.Empty;

        try
        {
            if (trans == null)
            {
                trans = CreateXsltTransformObject(xslFile);
            }

            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlData);

            Trace.WriteLine("Transforming...");
            using (MemoryStream retval = new MemoryStream())
            {
                XmlWriterSettings settings = new XmlWriterSettings();
                settings.OmitXmlDeclaration = true;
                // Fragment conformance lets the writer take any output. Loading it back into
                // xmlDoc still needs exactly one root element, otherwise Load throws.
                settings.ConformanceLevel = ConformanceLevel.Fragment;

                XmlWriter writer = XmlWriter.Create(retval, settings);

                trans.Transform(xmlDoc, arguments, writer);

                writer.Flush();
                retval.Flush();
                retval.Seek(0, SeekOrigin.Begin);

                xmlDoc.Load(retval);

                retval.Close();
                retval.Dispose();
            }

            GC.Collect();
            Trace.WriteLine("Transforming...Done");

            // InnerXml of the reloaded document, which has no XML declaration.
            transformedXml = xmlDoc.InnerXml;
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Failed to transform.", "ERROR");
            throw ex;
        }

        return transformedXml;
    }

    /// <summary>
    /// Converts a validated document to the older layout with XSL\NewToOld.xslt from the
    /// application folder, compiled on each call and run without arguments. It then imports the
    /// result piece by piece. If the stylesheet is missing the result is -1.
    /// </summary>
    private int NewImportRoutine(string XMLString)
    {
        int nImported = -1;

        try
        {
            string newToOldXsl = _fileSystem.Path.Combine(_fileSystem.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, XSLFILE_PATH), "NewToOld.xslt");
            Trace.WriteLine("New import routine started.", "INFO");

            if (_fileSystem.File.Exists(newToOldXsl))
            {
                Trace.WriteLine("Transforming to OLD Dorneno Format...", "INFO");
                string transformedXml = TransformXML(null, XMLString, newToOldXsl, null);
                Trace.WriteLine("Transformed to OLD Dorneno Format successfully.", "INFO");

                nImported = ImportMultipleItems(transformedXml);
            }
            else
            {
                Trace.WriteLine("XSL file to transform new to old format is not present", "ERROR");
            }

            if (nImported > 0)
            {
                Trace.WriteLine("New import routine completed successfully. Records imported=" + nImported.ToString(), "INFO");
            }
            else
            {
                Trace.WriteLine("New import routine failed. Error code=" + nImported.ToString(), "WARNING");
            }
        }
        catch (Exception ex)
        {
            Trace.Write(ex);
            return nImported;
        }
        return nImported;
    }

    /// <summary>
    /// Imports each child of the root on its own and adds up the counts. A negative child result
    /// stops the loop and becomes the result: children giving 2, 3 and -1 return -1. A root with no
    /// children returns 0, which ImportXmlFiles treats as failure.
    /// </summary>
    private int ImportMultipleItems(string xml)
    {
        int result = 0;
        try
        {
            XmlDocument xmlDocument = new XmlDocument();
            xmlDocument.LoadXml(xml);

            int childImported = 0;
            foreach (XmlNode node in xmlDocument.DocumentElement.ChildNodes)
            {
                childImported = ImportItemsNode(node.OuterXml);

                if (childImported >= 0)
                {
                    result = result + childImported;
                }
                else
                {
                    result = childImported;
                    break;
                }
            }
        }
        catch (Exception ex)
        {
            Trace.Write(ex);
        }
        return result;
    }

    /// <summary>
    /// Imports one child element and returns its count. Exceptions are logged and give -1.
    /// </summary>
    private int ImportItemsNode(string xmlString)
    {
        int nImported = -1;
        try
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.LoadXml(xmlString);

            Trace.WriteLine("Importing ITEMS node...", "INFO");

            Dorneno.GaltaNia.IGaltaNiaDocument dornenoDocument = CreateIGaltaNiaDocument(m_App);
            dornenoDocument.Xml.ImportCreatedBy = DECOSXMLSERVICE;

            lock (syncRoot)
            {
                nImported = dornenoDocument.Xml.Import(xmlDoc);
            }

            Trace.WriteLine("imported node " + nImported);
            if (nImported > 0)
            {
                Trace.WriteLine("ITEMS node imported. Records imported=" + nImported.ToString(), "INFO");
            }
            else
            {
                Trace.WriteLine("Failed to import ITEMS node. Error code=" + nImported.ToString(), "WARNING");
            }

        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
        }
        return nImported;
    }

    /// <summary>
    /// Old format means GetSchemaFileName returns exactly "xis.xsd"; the comparison is
    /// case-sensitive, so a namespace ending in "XIS" counts as new. Any error leaves the result
    /// false.
    /// </summary>
    private bool IsNewFormat(string xml)
    {
        bool IsNewFormat = false;
        try
        {
            string schemaFileName = GetSchemaFileName(xml);

            //  Since the schema name will be XIS.xsd for old and new format, 
            //  considering any other name as a new format 
            if (schemaFileName != DEFAULT_SCHEMA_FILE_NAME + SCHEMA_FILE_EXTENSION)
            {
                IsNewFormat = true;
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
        }
        Trace.WriteLine("Is the file with new format : " + IsNewFormat, "INFO");
        return IsNewFormat;
    }

    /// <summary>
    /// Takes the last '/' segment of the root namespace and adds ".xsd". "a/b/items" gives
    /// "items.xsd"; no namespace, an empty string or a parse error gives "xis.xsd".
    /// </summary>
    private string GetSchemaFileName(string xml)
    {
        string schemaFileName = string.Empty;
        try
        {
            Trace.WriteLine("Retrieving Schema File Name.", "INFO");

            if (string.IsNullOrEmpty(xml))
            {
                //  Setting this to default file name 
                schemaFileName = DEFAULT_SCHEMA_FILE_NAME + SCHEMA_FILE_EXTENSION;
            }
            else
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(xml);

                //  Getting schemafile name form Namespace of XML 
                XmlElement rootNode = xmlDoc.DocumentElement;
                if (!string.IsNullOrEmpty(rootNode.NamespaceURI))
                {
                    string[] splitNamespace = rootNode.NamespaceURI.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    if (splitNamespace.Length > 0)
                    {
                        schemaFileName = splitNamespace[splitNamespace.Length - 1];
                    }
                }

                //  If no schema name is present, set it to default value 
                if (string.IsNullOrEmpty(schemaFileName))
                {
                    schemaFileName = DEFAULT_SCHEMA_FILE_NAME;
                }
                schemaFileName += SCHEMA_FILE_EXTENSION;
            }

            Trace.WriteLine("Schema file name retrieved. Name= " + schemaFileName, "INFO");
        }
        catch (Exception ex)
        {
            //  If an exception occured, setting default required details 

            schemaFileName = DEFAULT_SCHEMA_FILE_NAME + SCHEMA_FILE_EXTENSION;

            Trace.WriteLine(ex);
        }
        return schemaFileName;
    }

    /// <summary>
    /// Moves the crawled file and everything in tempDirectory to the backup folder on success, or
    /// to FailedDirectory on failure (the backup folder when that is missing). On success the
    /// suffix is the timestamp T; a failure with an empty error gives "T-", or "T--FAILED" in the
    /// backup folder. If the target folder is missing, both are deleted instead.
    /// </summary>
    private void MoveCrawlFile(string filename, bool IsProcessSuccessful, string error)
    {
        try
        {
            //  Getting Directory details, to where file has to be
            // moved. 
            string directoryPath = string.Empty;
            // Timestamp to the ten-thousandth of a second, so repeated names seldom collide.
            string timestamp = DateTime.Now.ToString("yyyyMMddHHmmssffff");
            if (IsProcessSuccessful)
            {
                directoryPath = m_sBackupDirectory;
            }
            else
            {
                timestamp = timestamp + "-" + error;
                if (_fileSystem.Directory.Exists(failedDirectory))
                {
                    directoryPath = failedDirectory;
                }
                else
                {
                    directoryPath = m_sBackupDirectory;
                    if (string.IsNullOrEmpty(error))
                    {
                        timestamp = timestamp + "-" + "FAILED";
                    }
                }
            }

            //  Move files (transformed files)
            if (_fileSystem.Directory.Exists(directoryPath))
            {
                MoveFiles(tempDirectory, directoryPath, timestamp);
                MoveFile(filename, directoryPath, timestamp);
            }
            else
            {
                // With neither folder configured, the files are dropped rather than left to be
                // crawled again.
                DeleteFiles(tempDirectory); //  deleting all the transformed files 

                //  Deleting file as directory does not exist 
                _fileSystem.File.Delete(filename);
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
        }
    }

    /// <summary>
    /// Moves every file in the folder, whatever its pattern, with the same suffix. Per-file errors
    /// are logged inside MoveFile.
    /// </summary>
    private void MoveFiles(string sourceDirectoryPath, string destinationDirectoryPath, string suffix)
    {
        try
        {
            Trace.WriteLine("Moving Files from " + sourceDirectoryPath + " to " + destinationDirectoryPath, "INFO");

            //  Get all the files from source directory 
            string[] sourceFiles = _fileSystem.Directory.GetFiles(sourceDirectoryPath);

            //  iterating all these files and calling move method to move them 
            //  individually 
            foreach (string file in sourceFiles)
            {
                MoveFile(file, destinationDirectoryPath, suffix);
            }

            Trace.WriteLine("Moved files successfully.", "INFO");
        }
        catch (Exception ex)
        {
            Trace.Write(ex, "ERROR");
        }
    }

    /// <summary>
    /// Inserts "-" and the suffix before the extension: "a.xml" with suffix "T" becomes "a-T.xml".
    /// Copy overwrites an existing target, then the source is deleted, and any failure is only
    /// logged.
    /// </summary>
    private void MoveFile(string sourceFilePath, string destinationDirectoryPath, string suffix)
    {
        try
        {
            if (!String.IsNullOrEmpty(suffix))
            {
                suffix = "-" + suffix;
            }
            string destinationfilePath = _fileSystem.Path.Combine(destinationDirectoryPath, _fileSystem.Path.GetFileNameWithoutExtension(sourceFilePath) + suffix + _fileSystem.Path.GetExtension(sourceFilePath));
            Trace.WriteLine("Moving file:" + sourceFilePath + "to file:" + destinationfilePath, "INFO");

            //  Calling file copy method with filename appended with timestamp
            //  This would avoid conflict in filenames while moving directories. 
            _fileSystem.File.Copy(sourceFilePath, destinationfilePath, true);

            _fileSystem.File.Delete(sourceFilePath);

            Trace.WriteLine("Moving of files done successfully.", "INFO");
        }
        catch (Exception ex)
        {
            Trace.Write(ex, "ERROR");
        }
    }

    /// <summary>
    /// Without SchemaFile every file passes. A read error returns false, which rejects the file.
    /// </summary>
    private bool ValidInputXml(string inputXmlFile)
    {
        try
        {
            if (!string.IsNullOrEmpty(inputSchemaFile))
            {
                string xmlString = _fileSystem.File.ReadAllText(inputXmlFile);
                return ValidateInputXml(xmlString, inputSchemaFile);
            }
            else
            {
                return true;
            }
        }
        catch (Exception ex)
        {
            Trace.Write(ex, "ERROR");
        }
        return false;
    }

    /// <summary>
    /// The result comes from the shared errorMessage field, which ValidateXML resets and the
    /// handler fills. A missing schema file is logged and gives false.
    /// </summary>
    private bool ValidateInputXml(string xmlString, string xsdPath)
    {
        bool isValid = false;
        string validationError = string.Empty;
        try
        {
            Trace.WriteLine(">> Validation of incoming XML file started.", "INFO");
            if (_fileSystem.File.Exists(xsdPath))
            {
                ValidateXML(xmlString, xsdPath, out validationError);
                if (string.IsNullOrEmpty(errorMessage))
                {
                    isValid = true;
                    Trace.WriteLine("Incoming XML file is valid with configured schema :" + _fileSystem.Path.GetFileName(xsdPath), "INFO");
                }
                else
                {
                    Trace.WriteLine("Incoming XML file is Invalid with schema :" + _fileSystem.Path.GetFileName(xsdPath), "ERROR");
                    Trace.WriteLine(errorMessage, "ERROR");
                }
            }
            else
            {
                Trace.WriteLine("XSD File for Incoming XML doesn't exist at :" + xsdPath, "ERROR");
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex, "ERROR");
        }
        Trace.WriteLine("<< Validation of incoming XML file is done.", "INFO");
        return isValid;
    }

    /// <summary>
    /// Validates against the schema named by the root namespace, looked up under Schema in the
    /// application folder. Messages are left in the errorMessage field, and a missing schema file
    /// gives false.
    /// </summary>
    private bool ValidateWithDornenoXsd(string xmlString)
    {
        bool isValid = false;
        try
        {
            //  Get Schema file name from XMl file - for namespace which is 
            //  required
            string schemaFileName = GetSchemaFileName(xmlString);
            string errorMessage = string.Empty;
            //  Combine with File Name
            schemaFileName = _fileSystem.Path.Combine(_fileSystem.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DEFAULT_SCHEMA_PATH), schemaFileName);

            if (_fileSystem.File.Exists(schemaFileName))
            {
                //  Calling function to validateXML 
                isValid = ValidateXML(xmlString, schemaFileName, out this.errorMessage);

                //  check validation status 
                if (isValid)
                {
                    Trace.WriteLine("XML Validation succeeded with Dorneno New Format", "INFO");
                }
                else
                {
                    Trace.WriteLine("XML Validaion failed with Dorneno New Format", "ERROR" + Environment.NewLine);
                    Trace.WriteLine(this.errorMessage, "ERROR");
                }
            }
            else
            {
                Trace.WriteLine("XSD File is not present for Validation with Dorneno", "ERROR");
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex.Message);
            isValid = false;
        }
        return isValid;
    }

    /// <summary>
    /// Reads the string through a validating reader into a throwaway document; each schema message
    /// goes through XmlValidationEventHandler. It is valid only if the load completes and no
    /// message was collected. On an exception the out value is that exception's message and the
    /// result is false.
    /// </summary>
    private bool ValidateXML(string xmlString, string xsdPath, out string ErrorMessage)
    {
        MemoryStream stream = null;
        XmlReader xmlReader = null;
        bool isValid = false;
        try
        {
            errorMessage = string.Empty;

            //  Convert XML String to Stream 
            stream = new MemoryStream(Encoding.UTF8.GetBytes(xmlString));

            //  Initialise XmlDocument which is used for validation 
            XmlDocument xmlDocument = new XmlDocument();

            //  Initialize setting to add XSD and register Event handler
            XmlReaderSettings settings = new XmlReaderSettings();
            // A null target namespace means the one declared in the schema file is used.
            settings.Schemas.Add(null, xsdPath);
            settings.ValidationType = ValidationType.Schema;
            settings.ValidationEventHandler += new ValidationEventHandler(this.XmlValidationEventHandler);

            //  Converting stream to XML Reader as XML Document doesnot 
            //  have any event to catch the validation event. 
            xmlReader = XmlReader.Create(stream, settings);

            xmlDocument.Load(xmlReader);

            //--If the errorMessage is empty - there were no error on validating the XML against the XSD
            isValid = string.IsNullOrEmpty(errorMessage);

            ErrorMessage = errorMessage;
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex.Message);
            ErrorMessage = ex.Message;
        }
        finally
        {
            if (stream != null)
            {
                // Closing the stream in this manner to close any resource
                // allocated while opening it and reading value 
                stream.Close();
            }

            if (xmlReader != null)
            {
                // Closing the stream in this manner to close any resource
                // allocated while opening it and reading value 
                xmlReader.Close();
            }
        }
        return isValid;
    }

    /// <summary>
    /// Appends each warning or error message with no separator, so several messages run together.
    /// </summary>
    private void XmlValidationEventHandler(object sender, System.Xml.Schema.ValidationEventArgs e)
    {
        try
        {
            //  Validation event only through warning or error
            errorMessage = errorMessage + e.Message;
        }
        catch (Exception ex)
        {
            Trace.WriteLine(ex);
        }
    }

    /// <summary>
    /// Reads the file to the end just to parse it. Only XmlException is caught; I/O errors go up to
    /// ProcessFile.
    /// </summary>
    private bool IsWellformedXML(string xmlFilePath)
    {
        bool IsWellformed = false;
        try
        {
            using (Stream file = _fileSystem.File.OpenRead(xmlFilePath))
            using (XmlReader reader = XmlReader.Create(file))
            {
                while (reader.Read()) { }
                IsWellformed = true;
            }
        }
        catch (XmlException xex)
        {
            Trace.WriteLine("Incoming XML file is not well formed.", "ERROR");
            Trace.WriteLine(xex.Message, "ERROR");
        }
        return IsWellformed;
    }

    /// <summary>
    /// Keeps only characters XmlConvert.IsXmlChar accepts, so control characters and surrogate
    /// halves are removed. Null or empty input gives "".
    /// </summary>
    private string VerifyXmlString(string data)
    {
        string retVal = string.Empty;
        try
        {
            if (!string.IsNullOrEmpty(data))
            {
                List<char> allowedChars = new List<char>();

                foreach (char c in data.ToCharArray())
                {
                    if (XmlConvert.IsXmlChar(c))
                        allowedChars.Add(c);
                }
                retVal = new string(allowedChars.ToArray());
            }
        }
        catch (Exception ex)
        {
            Trace.Write(ex);
        }
        return retVal;
    }

    /// <summary>
    /// Deletes matching files one at a time, logging each failure and going on. A missing folder is
    /// ignored.
    /// </summary>
    private void DeleteFiles(string directory, string pattern = "*.*")
    {
        if (_fileSystem.Directory.Exists(directory))
        {
            string[] files = _fileSystem.Directory.GetFiles(directory, pattern);
            foreach (string file in files)
            {
                try
                {
                    _fileSystem.File.Delete(file);
                }
                catch (Exception ex)
                {
                    Trace.Write(string.Format("Failed to delete file={0}. Error Message={1}", file, ex.Message));
                }
            }
        }
    }

    /// <summary>
    /// Adds a non-blank path only if it is not already queued, which stops repeated watcher events
    /// and rescans from queuing a file twice.
    /// </summary>
    private void UpdateFileQueue(string filePath)
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(filePath))
            {
                if (ThreadSafeQueue.Contains(filePath))
                {
                    return;
                }
                Trace.WriteLine("Enqueue file: " + filePath);
                ThreadSafeQueue.Enqueue(filePath);
                tmpFilePath = filePath;
            }
        }
        catch (Exception ex)
        {
            Trace.WriteLine("Error Enqueing file :  " + filePath);
            Trace.WriteLine(ex);
        }
    }

    private void RemoveFileReadOnlyAttribute(string filePath)
    {
        // Check the readonly file attribute
        FileAttributes attribute = _fileSystem.File.GetAttributes(filePath);
        // Only the ReadOnly bit is cleared; other attributes are kept.
        if ((attribute & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
        {
            attribute &= ~FileAttributes.ReadOnly;
            _fileSystem.File.SetAttributes(filePath, attribute);
            Trace.WriteLine("The {0} file is no longer read only.", filePath);
        }
    }

    /// <summary>
    /// The STOPONEXCEPTION setting decides whether ProcessFile aborts the crawler after an
    /// exception.
    /// </summary>
    private bool StopOnException()
    {
        return Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToBool(_appSettings["STOPONEXCEPTION"]);
    }
    #endregion

    #region Public Properties

    public bool Aborted
    {
        get
        {
            return m_Abort;
        }
    }
    #endregion

    #region Virtual Functions
    /// <summary>
    /// Virtual, so a subclass can supply a different document object. Each import call gets a new
    /// instance bound to the application.
    /// </summary>
    public virtual Dorneno.GaltaNia.IGaltaNiaDocument CreateIGaltaNiaDocument(Dorneno.DornenoApp.App app)
    {
        Dorneno.GaltaNia.IGaltaNiaDocument item = (Dorneno.GaltaNia.IGaltaNiaDocument)Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromType("DOCUMENT");
        item.Application = app;
        return item;
    }

    /// <summary>
    /// Called before every queued file; while it returns false the head file stays queued and is
    /// retried.
    /// </summary>
    public virtual bool ValidConnection()
    {
        // checks for a valid Dorneno DB connection.  
        // Can fail due to an unexpected issue or a scheduled Dorneno stop (e.g. REINDEX)
        // Deal with exceptions and always false return that we are not valid.
        return m_App.DataConn.ValidConnection();
    }
    #endregion
}

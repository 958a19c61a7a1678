/*
 * Runs as a Windows service that imports XML by driving Crawler objects built from CrawlConfig.xml
 * beside the executable. OnStart hands the work to StartService on its own thread. StartService
 * sets up a file trace listener, preloads System.IO.Abstractions and waits for a database
 * connection by rebuilding the App object. It then checks licences and, if one passes, starts
 * CrawlThread. CrawlThread repeatedly runs manual crawls, sleeps, may mail the day's logs and
 * trims memory, ending when a crawler reports Aborted. m_App and alCrawlers are shared between
 * these threads and OnStop, and ProjectInstaller registers the service under the same service
 * name.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.ServiceProcess;
using System.Xml;
using System.IO;
using System.Threading;
using System.Configuration;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Mail;

using Dorneno.DornenoDoc;
using Dorneno.DornenoApp;
using Dorneno.ErrorHandling;
using Dorneno.Outsourcing.Licensing;
using System.Runtime.InteropServices;
using System.Reflection;

using SysConfigManager = System.Configuration.ConfigurationManager;

namespace XMLCrawler
{
	public class CrawlerService : ServiceBase
	{
        /// <summary>
        /// File trace listener created in StartService; it replaces every other Trace listener, so
        /// all later Trace output in this class goes to the LogFile folder.
        /// </summary>
        private DornenoTextWriterTraceListener dtl;
		/// <summary>
		/// Crawler objects, one per Crawl node in CrawlConfig.xml; filled by CrawlThread and read
		/// both by its loop and by OnStop.
		/// </summary>
		private ArrayList alCrawlers;
		private System.ComponentModel.Container components;
		/// <summary>
		/// Application and database context passed to each Crawler; CreateAppObject replaces it on
		/// every connection retry, so only the last instance built is kept.
		/// </summary>
		private Dorneno.DornenoApp.App m_App;
		private Thread tWork;

        /// <summary>
        /// Called with -1 for both sizes, which asks Windows to trim the process working set rather
        /// than set real limits.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "SetProcessWorkingSetSize")]
        private static extern bool SetProcessWorkingSetSize(IntPtr proc, int min, int max);

		public CrawlerService()
		{
			InitializeComponent();
		}
		
        /// <summary>
        /// Run blocks and dispatches service control requests until the service stops.
        /// </summary>
        static void Main()
		{
			ServiceBase[] ServicesToRun = new ServiceBase[1];
			ServicesToRun[0] = new CrawlerService();
			Run( ServicesToRun );
		}

        #region Service events
        private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.ServiceName = "Dorneno Document XML Import Service";
		}

		/// <summary>
		/// Disposes the component container only on an explicit Dispose, not from a finalizer,
		/// before the base class releases its own resources.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        /// <summary>
        /// The Service Control Manager expects OnStart to return promptly, while StartService may
        /// wait many minutes for the database, so the work runs on a separate thread.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            try
            {
                Thread myThrd = new Thread(new ThreadStart(StartService));
                myThrd.Start();
            }
            catch (Exception ex)
            {
                EventLog.WriteEntry(ex.Message, EventLogEntryType.Error);
            }
		}
        /// <summary>
        /// The order matters: the trace listener comes first so later steps are logged, and the
        /// database check must run before the FullTextDirectUpdate flag because it creates m_App.
        /// </summary>
        public void StartService()
        {
            EventLog.WriteEntry("Starting service...");
            dtl = new DornenoTextWriterTraceListener("DECOSXMLIMPORTSERVICE", System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogFile"));
            // Clearing first removes the default listener, so trace output goes only to the file.
            Trace.Listeners.Clear();
            Trace.Listeners.Add(dtl);

            LoadJOINSystemIOAbstractionsAssembly();

            // 16-11-2017: added check for valid database connection
            CheckDornenoDBConnection();

            //Add the code for Fulltext update and enabled as per the enterprise level
            if (DornenoGlobal.ConvertNullToBool(System.Configuration.ConfigurationManager.AppSettings["DisableFullTextDirectUpdate"]) == false)
            {
                // Full-text direct update is on unless the DisableFullTextDirectUpdate setting
                // converts to true; a missing setting leaves it enabled.
                m_App.Config.FullTextDirectUpdate = true;
            }


            String currVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();
            currVersion = currVersion.Substring(0, currVersion.LastIndexOf('.'));

            // Because of the short-circuit OR, CrawlConfig.xml is read for the barcode and SIM
            // form check only when the module licence fails.
            if (LicenseChecker.IsValidLicense("XMLI", "DECOSXMLIMPORTMODULE", "Dorneno XML Import Module", currVersion) || CheckValidLicenceForBarcodeOrSimForm())
            {              
                Trace.WriteLine("License is valid for Dorneno XML Import Module.");
                Thread myThrd = new Thread(new ThreadStart(CrawlThread));
                myThrd.Start();
            }
            else
            {
                try
                {
                    EventLog.WriteEntry("Invalid license for Dorneno XML Import Module, please contact to support department of Dorneno or for more information look into the log file.", EventLogEntryType.Warning);
                    this.Stop();

                }
                catch (Exception ex)
                {
                        EventLog.WriteEntry(ex.Message, EventLogEntryType.Error);
                }
            }                
        }
		private void LoadJOINSystemIOAbstractionsAssembly()
		{
			// The handler is registered before Load. A failed bind of that exact identity can then
			// be served from System.IO.Abstractions.dll next to the service.
			AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;

			string assemblyFullName = "System.IO.Abstractions, Version=2.0.0.124, Culture=neutral, PublicKeyToken=d480b5b72fb413da";
			AppDomain.CurrentDomain.Load(assemblyFullName);
		}
		/// <summary>
		/// Serves exactly one assembly identity from the service's own folder. It removes itself
		/// once the file is found, so a later failed bind of the same name is not redirected again.
		/// Any other name, or a missing file, returns null and the runtime's normal bind failure
		/// follows.
		/// </summary>
		private Assembly CurrentDomain_AssemblyResolve( object sender, ResolveEventArgs args )
		{
			if( args.Name == "System.IO.Abstractions, Version=2.0.0.124, Culture=neutral, PublicKeyToken=d480b5b72fb413da" )
			{
				string directory = Path.GetDirectoryName( typeof( CrawlerService ).Assembly.Location );
				string filename = Path.Combine( directory, "System.IO.Abstractions.dll" );
				if( File.Exists( filename ) )
				{
					AppDomain.CurrentDomain.AssemblyResolve -= CurrentDomain_AssemblyResolve;
					Trace.WriteLine( "Trying to load: " + filename );

					return Assembly.LoadFrom( filename );
				}
				Trace.WriteLine( "Could not find: " + filename );
			}
			else
			{
				Trace.WriteLine( "'{0}' does not match the expected DLL", args.Name );
			}
			return null;
		}

        /// <summary>
        /// Crawlers are aborted only when tWork is set. The Temp folder under the base directory is
        /// deleted recursively on every stop, and any exception is only traced, so stopping
        /// continues.
        /// </summary>
        protected override void OnStop()
        {
            try
            {
                string tempPath = null;
                if (tWork != null)
                {
                    foreach (Crawler oCrawler in this.alCrawlers)
                    {
                        oCrawler.Abort();
                    }
                    tWork.Abort();
                }
                tempPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temp");
                if (Directory.Exists(tempPath))
                {
                    Directory.Delete(tempPath, true);
                }
            }
            catch (Exception ex)
            {
                Trace.Write(ex);
            }
        }
        #endregion

        
        /// <summary>
        /// Both settings are read once, so edits to MAILINGTIME or MANUAL_CRAWL_TIMEINTERVAL need a
        /// service restart.
        /// </summary>
        private void CrawlThread()
		{
            string crawlmailtime = (SysConfigManager.AppSettings["MAILINGTIME"]);
            string manualCrawl_TimeInterval = (SysConfigManager.AppSettings["MANUAL_CRAWL_TIMEINTERVAL"]);

			EventLog.WriteEntry("Starting thread...");

            // CheckRegistryPath runs before OpenSubKey so that baseKey can be read. TraceFilePath
            // only decides which event log message is written; the trace listener was already set
            // in StartService.
            DornenoGlobal.CheckRegistryPath(Microsoft.Win32.Registry.LocalMachine, @"Software\Dorneno\JaldeVo");
            Microsoft.Win32.RegistryKey baseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"Software\Dorneno\JaldeVo");
            string tracefilepath = baseKey.GetValue("TraceFilePath", "").ToString();

            if (tracefilepath.Length > 0)
            {
                EventLog.WriteEntry("Trace enabled : " + tracefilepath);
                Trace.WriteLine("Trace Initialized");

            }
            else
            {
                EventLog.WriteEntry("Trace disabled");
            }

			Trace.WriteLine("Started Service");
            bool failed = false;

            // A missing or invalid CrawlConfig.xml is only traced. alCrawlers may then be null or
            // partly filled, and the loop below still runs.
            try
            {
                XmlDocument doc = new XmlDocument();
                Trace.WriteLine("Reading config from " + Path.Combine(StartPath, "CrawlConfig.xml"));
                doc.Load(Path.Combine(StartPath, "CrawlConfig.xml"));

                alCrawlers = new ArrayList();

                XmlNodeList nlCrawl = doc.SelectNodes("//Crawl");
                // Every Crawl element anywhere in the document becomes a Crawler, in document
                // order.
                foreach (XmlNode n in nlCrawl)
                {
                    Crawler c = new Crawler(n, this.m_App, null, null);
                    alCrawlers.Add(c);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }


            // Any exception in one pass is swallowed by the empty catch, so the loop continues; it
            // ends only when a crawler reports Aborted.
            while (!failed)
            {
                try
                {

                    foreach (Crawler c in alCrawlers)
                    {
                        // Only crawlers watching a UNC path (starting with two backslashes) are
                        // crawled by hand here; other crawlers get no ManualCrawl call from this
                        // loop.
                        if (c.DirectoryWatch.StartsWith(@"\\"))
                            c.ManualCrawl();

                    }

                    int tmdletime;
                    // A missing or non-numeric interval falls back to 1 minute. The value is in
                    // minutes, so "5" gives 5 * 60000 = 300000 ms of sleep.
                    if (!Int32.TryParse(manualCrawl_TimeInterval, out tmdletime))
                        tmdletime = 1;

                    tmdletime = tmdletime * 60000;
                    Thread.Sleep(tmdletime);

                    // The mail goes out only if a pass wakes during the configured HH:mm minute.
                    // With a 5-minute interval, a "02:03" setting matches only when a sleep
                    // happens to end inside that minute.
                    if (!string.IsNullOrEmpty(crawlmailtime))
                        if (DateTime.Now.ToString("HH:mm") == crawlmailtime)
                        {
                            SendLogMail();
                        }
                    
                    //Reduce memory utilization
                    SetProcessWorkingSetSize(System.Diagnostics.Process.GetCurrentProcess().Handle, -1, -1);

                    // The first aborted crawler stops the service. The break leaves this foreach,
                    // and failed = true ends the while loop.
                    foreach (Crawler c in alCrawlers)
                    {
                        if (c.Aborted)
                        {
                            failed = true;
                            Trace.WriteLine("Stopping service because of an exception occurred...");
                            this.Stop();
                            EventLog.WriteEntry("Service stopped because of an exception occurred.");
                            Trace.WriteLine("Service stopped.");
                            break;
                        }
                    }
                }
                catch
                {
                }
            }
        
		}

        /// <summary>
        /// Builds and sends one mail with today's log files attached. Any failure, such as a
        /// malformed address, is traced and not rethrown.
        /// </summary>
        public void SendLogMail()
		{
            try
            {
                // Convert.ToInt32 turns a missing PORTNUMBER (null) into 0 rather than throwing.
                int p = Convert.ToInt32((SysConfigManager.AppSettings["PORTNUMBER"]));

                string mailserver = (SysConfigManager.AppSettings["MAILSERVER"]);
                string sendermailid = (SysConfigManager.AppSettings["SENDERMAILID"]);
                string recipientmailids = (SysConfigManager.AppSettings["RECIPIENTMAILIDS"]);
                string username = (SysConfigManager.AppSettings["SMTPUSERNAME"]);
                string password = (SysConfigManager.AppSettings["SMTPPASSWORD"]);
                string subject = (SysConfigManager.AppSettings["MAILSUBJECT"]);

                string dt = DateTime.Now.ToString("yyyyMMdd");
                string filepath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogFile");
                DirectoryInfo di = new DirectoryInfo(filepath);

                List<FileInfo> files = new List<FileInfo>();
                if (di.Exists)
                {
                    // Only .log files directly in LogFile are collected; subfolders are not
                    // searched.
                    string[] filters = new[] { "*.log"  };
                    files.AddRange(di.GetFiles(filters[0]));
                }
                SmtpClient sm = new SmtpClient(mailserver, p);
                sm.Credentials = new System.Net.NetworkCredential(username, password);

                // Recipients are separated by ';'. An empty entry, for example from a trailing
                // ';', makes MailAddress throw, and the catch below handles it.
                string[] recipArray = recipientmailids.Split(';');
                MailMessage mailmsg = new MailMessage();
                mailmsg.From = new MailAddress(sendermailid);
                mailmsg.Subject = subject;
                foreach (string s in recipArray)
                {
                    mailmsg.To.Add(new MailAddress(s));
                }
                foreach (FileInfo txt in files)
                {
                    // A file is attached when its full path contains today's stamp in yyyyMMdd
                    // form, so only that day's logs are sent.
                    if (txt.FullName.Contains(dt))
                    {
                        mailmsg.Attachments.Add(new Attachment(txt.FullName));

                    }
                }
                // The message is built first, but it is sent only when server, sender, recipients,
                // user name and password are all non-empty; otherwise nothing is sent and nothing
                // is logged.
                if ((!string.IsNullOrEmpty(mailserver)) && (!string.IsNullOrEmpty(sendermailid)) && (!string.IsNullOrEmpty(recipientmailids)) && (!string.IsNullOrEmpty(username)) && (!string.IsNullOrEmpty(password)))
                    sm.Send(mailmsg);
            }
            catch(Exception ex)
            {
                Trace.WriteLine("Uable to send mail" + ex.Message);
            }
		}

        /// <summary>
        /// Tries up to NO_OF_CONNECTION_TRIALS connections, CONNECTION_MINUTES_INTERVAL minutes
        /// apart, with defaults of 12 and 5. With 3 trials and a database that stays down: the
        /// first check fails and leaves 2; after a wait and rebuild 1 is left; after another 0. The
        /// loop ends and the service is stopped, after 3 failed checks and 2 waits.
        /// </summary>
        private void CheckDornenoDBConnection()
        {
            int connTimeInterval = 5;   // In Minutes
            int connTrails = 12;

            try
            {
                // Empty or missing settings keep the defaults; a non-numeric value throws and
                // reaches the catch, which stops the service.
                if(SysConfigManager.AppSettings["NO_OF_CONNECTION_TRIALS"] != null && SysConfigManager.AppSettings["NO_OF_CONNECTION_TRIALS"] != "")
                {
                    connTrails = Convert.ToInt32(SysConfigManager.AppSettings["NO_OF_CONNECTION_TRIALS"].ToString());
                }

                if(SysConfigManager.AppSettings["CONNECTION_MINUTES_INTERVAL"] != null && SysConfigManager.AppSettings["CONNECTION_MINUTES_INTERVAL"] != "")
                {
                    connTimeInterval = Convert.ToInt32(SysConfigManager.AppSettings["CONNECTION_MINUTES_INTERVAL"].ToString());
                }

                if(connTrails <= 0)
                {
                    EventLog.WriteEntry("Invalid number configured for 'NO_OF_CONNECTION_TRIALS'. Please specify positive number.", EventLogEntryType.Error);
                    this.Stop();
                }

                if (connTimeInterval <= 0)
                {
                    EventLog.WriteEntry("Invalid number configured for 'CONNECTION_MINUTES_INTERVAL'. Please specify positive number.", EventLogEntryType.Error);
                    this.Stop();
                }

                EventLog.WriteEntry("No Of trials = " + connTrails.ToString(), EventLogEntryType.Information);

                // Initialize App Object
                CreateAppObject();

                // When the first check succeeds, or DataConn is null, no retry happens and no
                // counter is used.
                if (m_App.DataConn != null && !m_App.DataConn.ValidConnection() && connTrails>0)
                {
                    connTrails--;
                    while (!m_App.DataConn.ValidConnection() && connTrails>0)
                    {
                        EventLog.WriteEntry("Database connection to Dorneno faileds!", EventLogEntryType.Warning);
                        // Waits the full interval before each retry, so with the defaults startup
                        // can take about 55 minutes before the service is stopped.
                        System.Threading.Thread.Sleep(60000 * connTimeInterval);
                        // Initialize App Object
                        CreateAppObject();
                        if (!m_App.DataConn.ValidConnection())
                        {
                            connTrails--;
                        }
                    }

                    if (!m_App.DataConn.ValidConnection() && connTrails <= 0)
                    {
                        EventLog.WriteEntry("Database connection to Dorneno failed!\r\nDatabase connection count reached to maximum configured value. Service stoped.", EventLogEntryType.Error);
                        this.Stop();
                    }
                }
            }
            catch (Exception exc)
            {
                EventLog.WriteEntry(exc.Message + "\r\n" + exc.StackTrace, EventLogEntryType.Error);
                this.Stop();
            }
        }
        private void CreateAppObject()
        {
            // Only the value "1" reads the DornenoAdmin ini file. Any other value, or no setting
            // at all, builds the App from appSettings.
            if (SysConfigManager.AppSettings["USEADMINCONNECT"] != null)
            {
                if (SysConfigManager.AppSettings["USEADMINCONNECT"] == "1")
                {
                    Trace.WriteLine("Reading DornenoAdmin settings from " + Dorneno.DornenoApp.App.GetDornenoAdminIniPath());
                    m_App = new Dorneno.DornenoApp.App(Dorneno.DornenoApp.App.GetDornenoAdminIniPath());
                }
                else
                {
                    Trace.WriteLine("Reading DornenoAdmin settings from " + SysConfigManager.AppSettings.ToString());
                    m_App = new Dorneno.DornenoApp.App(SysConfigManager.AppSettings);
                }
            }
            else
            {
                Trace.WriteLine("Reading DornenoAdmin settings from " + SysConfigManager.AppSettings.ToString());
                m_App = new Dorneno.DornenoApp.App(SysConfigManager.AppSettings);
            }

            // Set after either branch, so every App built here carries the same AppId.
            m_App.AppId = "JaldeVo";
        }
        /// <summary>
        /// Turns the assembly CodeBase URI into a local file path and returns its folder.
        /// CrawlConfig.xml is read from this folder.
        /// </summary>
        private string StartPath
        {
            get
            {
                return System.IO.Path.GetDirectoryName(new Uri(typeof(CrawlerService).Assembly.GetName().CodeBase).LocalPath);
            }
        }
        /// <summary>
        /// The match ignores case because the text is uppercased first. A null node makes InnerText
        /// throw, which is traced, and the method returns false.
        /// </summary>
        private bool IsBarCodeLicenceValidOnXmlCrawler(XmlNode defaultNode)
        {
            try
            {
               
                if (defaultNode.InnerText.ToUpper().Contains("AFIS_API1.XSL"))
                {
                    if (LicenseChecker.IsValidLicense("BARC"))
                    {
                        return true;
                    }
                    
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
           return false;
        }
        /// <summary>
        /// Works like the barcode check: a case-insensitive search for "SIM_FORM_XML.XSL", with any
        /// exception (including a null node) giving false.
        /// </summary>
        private bool IsSIMFormLicenceValidOnXmlCrawler(XmlNode defaultNode)
        {
            try
            {

                if (defaultNode.InnerText.ToUpper().Contains("SIM_FORM_XML.XSL"))
                {
                    if (LicenseChecker.IsValidLicense("SIMFRM"))
                    {
                        return true;
                    }

                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return false;
        }
      
        /// <summary>
        /// The result depends on the number of CrawlConfig/Crawl nodes. With two, both the barcode
        /// and the SIM form licence must pass on some Default template. With one, either is enough.
        /// Any other count returns false. A load error in CrawlConfig.xml is not caught here.
        /// </summary>
        private bool CheckValidLicenceForBarcodeOrSimForm()
        {
            bool barCodeLicenceFlag = false;
            bool simFormLicenceFlag = false;
            XmlDocument doc = new XmlDocument();
            doc.Load(System.IO.Path.Combine(StartPath, "CrawlConfig.xml"));

            var crawlNodesCountBreakingPolicy = doc.SelectNodes("//CrawlConfig/Crawl").Count;
            if (crawlNodesCountBreakingPolicy == 2)
            {
                Trace.WriteLine("Crawl node count =2", "Info");
                // Each Default under any Crawl is checked against both licences, so one template
                // can set both flags. For example, one node holding "afis_api1.xsl" and another
                // holding "sim_form_xml.xsl" set both flags when both licences are valid.
                foreach (XmlNode defautNodeValidatingTemplate in doc.SelectNodes("//CrawlConfig/Crawl/Template/Default"))
                {
                    if (IsBarCodeLicenceValidOnXmlCrawler(defautNodeValidatingTemplate))
                    {
                        Trace.WriteLine("Barcode licence is valid", "Info");
                        barCodeLicenceFlag = true;
                    }
                    if (IsSIMFormLicenceValidOnXmlCrawler(defautNodeValidatingTemplate))
                    {
                        Trace.WriteLine("Sim Form Licence licence is valid", "Info");
                        simFormLicenceFlag = true;
                    }
                }
                // The non-short-circuit & is enough here, because both operands are plain bools
                // with no side effects.
                if (barCodeLicenceFlag & simFormLicenceFlag)
                {
                    Trace.WriteLine("Both barcode and Sim form licence are valid", "Info");
                    return true;
                }

                else
                {
                    if (!barCodeLicenceFlag)
                    {
                         Trace.WriteLine("Barcode licence is valid when one  of 'CrawlConfig/Crawl/Template/Default'  node contains value ='PRINTSCAN.XSL'", "Info");
                    }
                    if (!simFormLicenceFlag)
                    {
                       Trace.WriteLine("Sim Form licence is valid when one of 'CrawlConfig/Crawl/Template/Default'  node contains value ='SIM_FORM_XML.XSL'", "Info");
                    }
                    return false;
                }
            }
            else if(crawlNodesCountBreakingPolicy == 1)
            {
               
                Trace.WriteLine("Crawl node count =1", "Info");

                // SelectSingleNode returns the first Default, or null; a null goes to the helper's
                // catch and counts as no licence.
                bool barCodeLicenceStatusFlag = IsBarCodeLicenceValidOnXmlCrawler(doc.SelectSingleNode("//CrawlConfig/Crawl/Template/Default"));
                bool simFormLicenceStatusFlag = IsSIMFormLicenceValidOnXmlCrawler(doc.SelectSingleNode("//CrawlConfig/Crawl/Template/Default"));

                if (barCodeLicenceStatusFlag || simFormLicenceStatusFlag)
                {
                    if (barCodeLicenceStatusFlag)
                    {
                        Trace.WriteLine("Barcode licence is valid", "Info");
                    }
                    if (simFormLicenceStatusFlag)
                    {
                        Trace.WriteLine("Sim Form licence is valid", "Info");
                    }
                    return true;
                }
                else
                {
                    Trace.WriteLine("Both Barcode and Sim form licence are not valid.", "Info");
                    Trace.WriteLine("Barcode licence is valid when 'CrawlConfig/Crawl/Template/Default'  node contains value ='PRINTSCAN.XSL'", "Info");
                    Trace.WriteLine("Sim Form licence is valid when 'CrawlConfig/Crawl/Template/Default'  node contains value ='SIM_FORM_XML.XSL'", "Info");
                    return false;
                }
            }
            Trace.WriteLine("The count of '//CrawlConfig/Crawl/Template/Default' either 1 or 2 while we perform dependency licence check.", "Info");
            Trace.WriteLine("Crawl node count =" + crawlNodesCountBreakingPolicy.ToString(), "Info");
            return false;

        }
    }

	/// <summary>
	/// RunInstaller lets installutil find this installer. ServiceName must equal the name set in
	/// CrawlerService.InitializeComponent, or the installed service would not match the one the
	/// executable runs.
	/// </summary>
	[RunInstaller(true)]
    public class ProjectInstaller : System.Configuration.Install.Installer
    {
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
		private System.ServiceProcess.ServiceInstaller serviceInstaller1;
		private System.ComponentModel.Container components;

		public ProjectInstaller()
		{
			InitializeComponent();
		}

		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		/// <summary>
		/// The service runs as LocalSystem, so no user name or password is stored, and it starts
		/// automatically when Windows boots.
		/// </summary>
		private void InitializeComponent()
		{
			this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
			this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
			// 
			// serviceProcessInstaller1
			// 
			this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			// 
			// serviceInstaller1
			// 
			this.serviceInstaller1.ServiceName = "Dorneno Document XML Import Service";
			this.serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new System.Configuration.Install.Installer[] {
        					this.serviceProcessInstaller1,
        					this.serviceInstaller1});

		}
	}
}

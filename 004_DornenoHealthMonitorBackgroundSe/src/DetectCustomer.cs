/*
 * Works out which customer this server belongs to and registers the server through
 * WebAPIController; when a server id is already set, it re-sends the id and IPv4 address instead.
 * After DetectProductsAndComponents runs over each product, the detected instances are searched. A
 * portal path leads to its web.config, then an admin ini file, then a StUF settings file name; a
 * JKC deployment service leads to the registry instead. Each config reader fills the credential
 * fields and DbHelper.DatabaseType and connects the shared dbHelper before the GLOBAL_VAR queries
 * use it. With no customer id found, Guid.Empty is registered.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Management;
using System.Net;
using System.Web;
using log4net;
using Microsoft.Win32;
using Microsoft.Web.Administration;
using Dorneno.HealthMonitor.Common;
using System.Configuration;
using System.Net.NetworkInformation;
using Dorneno.HealthMonitor.Models;
using Dorneno.DornenoDoc;

namespace Dorneno.HealthMonitor.BackgroundService
{
    public class DetectCustomer
    {
        /// <summary>
        /// JoinPortal, Integrations and JoinService are substrings searched for in component paths;
        /// JkcDeploymentSvc is matched exactly against a process name.
        /// </summary>
        private const string JoinPortal = "DornenoPortal";
        private const string Integrations = "StUF";
        private const string JoinService = "BackgroundService";
        private const string JkcDeploymentSvc = "DornenoJKCDeploymentService";

        /// <summary>
        /// Returns true after updating a known server or after trying to register a new one.
        /// RegisterServer and UpdateServer log their own failures, so true does not mean the web
        /// call succeeded. Returns false when no products or no installed instances are found, or
        /// when an exception reaches the catch below.
        /// </summary>
        public bool DetectAndRegisterCustomer()
        {
            bool functionReturnValue = false;
            try
            {
                // An empty ServerId is treated as unregistered; any other value takes the update
                // path.
                if (Common.CommonGlobal.ServerId == Guid.Empty)
                {
                    _logger.InfoFormat("Initialise Detect Customer start");
                    // dbHelper must exist before the config readers and queries below, which all
                    // use this field.
                    dbHelper = new DbHelper();
                    bool success = false;
                    String customerId = String.Empty;
                    String configFilePath = String.Empty;
                    String processPath = String.Empty;

                    detectProductsAndComponents = new DetectProductsAndComponents();
                    if (detectProductsAndComponents.Products != null &&
                        detectProductsAndComponents.Products.Any())
                    {
                        _logger.InfoFormat("Detect product start");
                        foreach (Product p in detectProductsAndComponents.Products)
                        {
                            detectProductsAndComponents.DetectAllInstalledComponents(p, out processPath);
                        }

                        // With no detected instances, nothing is registered and the method returns
                        // false.
                        if (ManageInstalledComponents.InstalledComponentInstances.Any())
                        {
                            //Find DornenoPortal  && DornenoJKCDeploymentService
                            var joinPortalInstaComponents = ManageInstalledComponents.InstalledComponentInstances.Where(mi => mi.Path != null && mi.Path.IndexOf(JoinPortal) > 0);
                            // This set is consulted only when no portal path is found, because the
                            // JKC branch below is the else of the portal branch.
                            var jkcDeploymentSvcInstalledComponents = ManageInstalledComponents.InstalledComponentInstances.Where(mi => mi.ProcessName == JkcDeploymentSvc);

                            // The path filters use IndexOf(...) > 0, so the name must occur after
                            // the first character, as it does in a full path such as
                            // C:\Web\DornenoPortal\bin\x.dll. Once a portal path is found, the
                            // service and StUF fallbacks below are tried only inside this branch.
                            if (joinPortalInstaComponents != null && joinPortalInstaComponents.Any())
                            {
                                List<InstalledComponentInstance> compList = joinPortalInstaComponents.ToList();
                                if (compList.Count() > 0)
                                {
                                    // Only the first match is used when several instances share
                                    // the path fragment.
                                    InstalledComponentInstance instComponent = compList[0];
                                    if (instComponent != null)
                                    {
                                        // processPath is the folder holding the component. For a
                                        // Path of C:\Web\DornenoPortal\bin\x.dll it is
                                        // C:\Web\DornenoPortal\bin, and ReadJOINPortalConfig then
                                        // looks one level higher.
                                        processPath = System.IO.Path.GetDirectoryName(instComponent.Path);
                                        // True here only means web.config exists, so the query may
                                        // still run on a connection that failed to open and come
                                        // back empty.
                                        success = ReadJOINPortalConfig(processPath);
                                        if (success)
                                            customerId = GetCustomerIdFromJOIN();
                                    }

                                    // Still empty after the portal attempt, whether the config was
                                    // missing or both GLOBAL_VAR lookups found nothing, so the
                                    // background service's ini file is tried next.
                                    if (String.IsNullOrEmpty(customerId))
                                    {
                                        //Find Service path - back ground service
                                        joinPortalInstaComponents = ManageInstalledComponents.InstalledComponentInstances.Where(mi => mi.Path != null && mi.Path.IndexOf(JoinService) > 0);
                                        compList = joinPortalInstaComponents.ToList();
                                        if (compList.Count() > 0)
                                        {
                                            instComponent = compList[0];
                                            if (instComponent != null)
                                            {
                                                processPath = System.IO.Path.GetDirectoryName(instComponent.Path);
                                                // Any connection left from the portal attempt was
                                                // closed by ExecuteScalar, so CreateDbConnection
                                                // builds a new one from the ini values rather than
                                                // keeping the old one.
                                                success = ReadJOINServiceConfig(processPath);
                                                if (success)
                                                    customerId = GetCustomerIdFromJOIN();
                                            }
                                        }
                                    }

                                    // Last fallback: the customer id comes from a web API lookup
                                    // keyed by a settings file name, with no database involved.
                                    if (String.IsNullOrEmpty(customerId))
                                    {
                                        //Find Integrations path - STUF
                                        joinPortalInstaComponents = ManageInstalledComponents.InstalledComponentInstances.Where(mi => mi.Path != null && mi.Path.IndexOf(Integrations) > 0);
                                        compList = joinPortalInstaComponents.ToList();
                                        if (compList.Count() > 0)
                                        {
                                            instComponent = compList[0];
                                            if (instComponent != null)
                                            {
                                                processPath = System.IO.Path.GetDirectoryName(instComponent.Path);
                                                // GetCustomerIdFromIntegrations climbs two folders
                                                // from processPath before searching for the settings
                                                // file.
                                                customerId = GetCustomerIdFromIntegrations(processPath);
                                            }
                                        }
                                    }
                                }
                            }
                            else if (jkcDeploymentSvcInstalledComponents != null && jkcDeploymentSvcInstalledComponents.Any())
                            {
                                //read Customer id from registry
                                customerId = GetCustomerIdFromJkc();
                            }
                            //can not find any thing so customer is DornenoDoc or other.
                            RegisterServer(customerId);
                            // Reached after RegisterServer has run with whatever id was found,
                            // including none, since it logs its own failures instead of throwing.
                            functionReturnValue = true;
                        }
                    }
                }
                else
                {
                    _logger.InfoFormat("Server ID already known, update information");
                    // Only the id and IPv4 address are sent; customer detection is skipped for a
                    // known server.
                    UpdateServer();
                    functionReturnValue = true;
                }

            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
                // Any exception during detection makes the service stop, because OnStart treats
                // false as failure.
                functionReturnValue = false;
            }

            return functionReturnValue;
        }

        /// <summary>
        /// Result blocks until the web call finishes; a failed call surfaces as an
        /// AggregateException, which is logged.
        /// </summary>
        private void UpdateServer()
        {
            try
            {
                Server server = new Server
                {
                    Id = Common.CommonGlobal.ServerId,
                    PrivateIpAddress = GetPrivateIPAddress()
                };

                server = WebAPIController.RegisterServer(server).Result;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
        }

        private void RegisterServer(string customerId)
        {
            try
            {
                Server server = new Server();
                // An empty id becomes Guid.Empty; text that is not a GUID makes Guid.Parse throw,
                // which is logged and leaves the server unregistered.
                server.CustomerId = !string.IsNullOrEmpty(customerId) ? Guid.Parse(customerId) : Guid.Empty;
                server.Description = System.Environment.MachineName;
                server.PrivateIpAddress = GetPrivateIPAddress();
                server.FullDomainName = GetLocalFQDN();
                server = WebAPIController.RegisterServer(server).Result;

                // The returned id is stored under ServerId only when the web API assigned one; a
                // Guid.Empty reply stores nothing.
                if(server.Id != Guid.Empty)
                    RegistryHelper.SetRegistryValue("ServerId", server.Id);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
        }

        private string GetPrivateIPAddress()
        {
            IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in host.AddressList)
            {
                if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return ip.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Appends the IP domain to the host name unless it is already there: host web01 with
        /// domain corp.local gives web01.corp.local, while web01.corp.local is returned unchanged.
        /// Errors give an empty string.
        /// </summary>
        private static string GetLocalFQDN()
        {
            try
            {
                string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string hostName = Dns.GetHostName();

                if (!string.IsNullOrEmpty(domainName))
                {
                    domainName = "." + domainName;
                    if (!hostName.EndsWith(domainName))  // if hostname does not already include domain name
                        hostName += domainName;          // add the domain name part
               }

                return hostName;                         // return the fully qualified name
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
                return "";
            }
        }

        /// <summary>
        /// Reads database settings from the web.config one folder above configFilePath and connects
        /// dbHelper with them. The placeholders %UID% and %PWD% in USER and PASSWORD mean the real
        /// values are read from CONNECTUID and CONNECTPWD through DornenoGlobal.DornenoDecrypt.
        /// </summary>
        private bool ReadJOINPortalConfig(string configFilePath)
        {
            bool success = false;
            String value = string.Empty;
            try
            {
                // This takes the parent of the folder passed in. For C:\Web\DornenoPortal\bin it
                // reads C:\Web\DornenoPortal\web.config.
                String folderName = System.IO.Path.GetDirectoryName(configFilePath);
                folderName = System.IO.Path.Combine(folderName, "web.config");

                //Check for web.config file
                if (File.Exists(folderName))
                {
                    // Set before any setting is read, so a missing key that throws below is logged
                    // while true is still returned.
                    success = true;
                    System.IO.FileInfo fInfoWebConfig = new System.IO.FileInfo(folderName);
                    // Maps the file's folder as virtual root "/" so that WebConfigurationManager
                    // can open it outside a running web application.
                    System.Web.Configuration.VirtualDirectoryMapping objVdm = new System.Web.Configuration.VirtualDirectoryMapping(fInfoWebConfig.DirectoryName, true, fInfoWebConfig.Name);
                    System.Web.Configuration.WebConfigurationFileMap objFileMap = new System.Web.Configuration.WebConfigurationFileMap();
                    objFileMap.VirtualDirectories.Add("/", objVdm);
                    System.Configuration.Configuration objConfiguration = System.Web.Configuration.WebConfigurationManager.OpenMappedWebConfiguration(objFileMap, "/");

                    // A missing key gives a null Settings entry, and reading Value then throws,
                    // which ends the read.
                    dbType = Convert.ToString(objConfiguration.AppSettings.Settings["DBTYPE"].Value);
                    userName = Convert.ToString(objConfiguration.AppSettings.Settings["USER"].Value);
                    password = Convert.ToString(objConfiguration.AppSettings.Settings["PASSWORD"].Value);

                    // Exact, case-sensitive comparison: only the literal placeholder triggers
                    // decryption.
                    if (string.Compare(userName, "%UID%") == 0)
                        userName = DornenoGlobal.DornenoDecrypt(objConfiguration.AppSettings.Settings["CONNECTUID"].Value);
                    if (string.Compare(password, "%PWD%") == 0)
                        password = DornenoGlobal.DornenoDecrypt(objConfiguration.AppSettings.Settings["CONNECTPWD"].Value);

                    bool bKnownDbType = true;
                    // ORACLE and ORACLEDA both read DATASOURCE and leave serverName as it was. Any
                    // other DBTYPE leaves DbHelper.DatabaseType unchanged and skips connecting.
                    switch (dbType)
                    {
                        case "SQLSERVER":
                            databaseName = Convert.ToString(objConfiguration.AppSettings.Settings["DBNAME"].Value);
                            serverName = Convert.ToString(objConfiguration.AppSettings.Settings["SERVER"].Value);
                            DbHelper.DatabaseType = DbHelper.DbType.SQLSERVER;
                            break;
                        case "ORACLE":
                        case "ORACLEDA":
                            databaseName = Convert.ToString(objConfiguration.AppSettings.Settings["DATASOURCE"].Value);
                            DbHelper.DatabaseType = DbHelper.DbType.ORACLE;
                            break;
                        case "MYSQL":
                            databaseName = Convert.ToString(objConfiguration.AppSettings.Settings["DBNAME"].Value);
                            serverName = Convert.ToString(objConfiguration.AppSettings.Settings["SERVER"].Value);
                            DbHelper.DatabaseType = DbHelper.DbType.MYSQL;
                            break;
                        default:
                            bKnownDbType = false;
                            break;
                    }

                    if (bKnownDbType)
                        dbHelper.CreateDbConnection(serverName, databaseName, userName, password);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
            return success;
        }

        /// <summary>
        /// success means only that DornenoAdmin.ini exists. It does not mean the connection string
        /// was recognised or the connection opened.
        /// </summary>
        private bool ReadJOINServiceConfig(string configFilePath)
        {
            bool success = false;
            String connectionString = String.Empty;
            try
            {
                // Same parent-folder step as the portal reader: for C:\Svc\BackgroundService\bin
                // the file read is C:\Svc\BackgroundService\DornenoAdmin.ini.
                String folderName = System.IO.Path.GetDirectoryName(configFilePath);
                folderName = System.IO.Path.Combine(folderName, "DornenoAdmin.ini");

                //Check for DornenoAdmin.ini file
                if (File.Exists(folderName))
                {
                    success = true;
                    IniParser iniParser = new IniParser();
                    // The CONNECT key under the DornenoAdmin section holds the connection string
                    // that decides the provider below.
                    connectionString = iniParser.GetSetting("DornenoAdmin", "CONNECT", folderName);
                    // Checked in order SQLOLEDB, ORAOLEDB, then MySQL, each case-sensitive and
                    // required after the first character. When none matches, DatabaseType and the
                    // credential fields keep whatever earlier reads left, and the connect below
                    // still runs with them.
                    if (connectionString.IndexOf("SQLOLEDB") > 0)
                    {
                        DbHelper.DatabaseType = DbHelper.DbType.SQLSERVER;
                        iniParser.ParseSqlServerConnectionString(connectionString, ref serverName, ref databaseName, ref userName, ref password);
                    }
                    else if (connectionString.IndexOf("ORAOLEDB") > 0)
                    {
                        DbHelper.DatabaseType = DbHelper.DbType.ORACLE;
                        iniParser.ParseOracleConnectionString(connectionString, ref serverName, ref databaseName, ref userName, ref password);
                    }
                    else if (connectionString.IndexOf("MySQL") > 0)
                    {
                        DbHelper.DatabaseType = DbHelper.DbType.MYSQL;
                        iniParser.ParseMySqlOdbcConnectionString(connectionString, ref serverName, ref databaseName, ref userName, ref password);
                    }

                    dbHelper.CreateDbConnection(serverName, databaseName, userName, password);
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
            return success;
        }

        /// <summary>
        /// Takes the first column, SESSION_VALUE, of the GLOBAL_VAR row; no row gives null and
        /// falls through to the license-name lookup. A database null value makes the string cast
        /// throw, which is logged and returns an empty id without trying the license name.
        /// </summary>
        private string GetCustomerIdFromJOIN()
        {
            string customerId = String.Empty;
            try
            {
                customerId = (String)dbHelper.ExecuteScalar("SELECT SESSION_VALUE, SESSION_VARIABLE FROM GLOBAL_VAR WHERE SESSION_VARIABLE = 'ZtcCustomerId'");
                if (string.IsNullOrEmpty(customerId))
                    customerId = GetJOINLicenseName();
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
            return customerId;
        }

        private string GetJOINLicenseName()
        {
            string customerId = string.Empty;
            string licenseName = string.Empty;

            try
            {
                // Same query shape as above, here reading the LICENSE_NAME row.
                licenseName = (String)dbHelper.ExecuteScalar("SELECT SESSION_VALUE, SESSION_VARIABLE FROM GLOBAL_VAR WHERE SESSION_VARIABLE = 'LICENSE_NAME'");
                if (!string.IsNullOrEmpty(licenseName))
                {
                    // The web API maps the license name to a customer id; blocking on Result turns
                    // failures into an AggregateException that is logged.
                    customerId = WebAPIController.GetCustomerIdFromLicenseName(licenseName).Result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }

            return customerId;
        }

        /// <summary>
        /// Climbs two folders from filePath, takes the first *_Settings.xml file there and uses the
        /// text before its first underscore as an instance id. For example, C:\Int\StUF\bin gives
        /// C:\Int, and abc_Settings.xml gives abc. With no such file, the [0] index throws and an
        /// empty id is returned.
        /// </summary>
        private string GetCustomerIdFromIntegrations(string filePath)
        {
            string customerId = string.Empty;
            string instanceId = string.Empty;
            try
            //Read Integration path
            {
                String folderName = System.IO.Path.GetDirectoryName(System.IO.Path.GetDirectoryName(filePath));
                System.IO.DirectoryInfo dirInfo = new System.IO.DirectoryInfo(folderName);

                System.IO.FileInfo fi = dirInfo.GetFiles("*_Settings.xml")[0];
                if (fi != null)
                {
                    instanceId = fi.Name.Split(new char[] { '_' })[0];
                    customerId = WebAPIController.GetCustomerIdFromInstanceId(instanceId).Result;
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex);
            }
            return customerId;
        }

        /// <summary>
        /// Reads CustomerId from HKLM\SOFTWARE\Dorneno\KCS read-only; a missing key keeps the empty
        /// string, while a missing or non-string value gives null.
        /// </summary>
        private string GetCustomerIdFromJkc()
        {
            string customerId = string.Empty;
            using (RegistryKey hklm = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Dorneno\KCS", false))
            {
                if (hklm != null)
                {
                    customerId = hklm.GetValue("CustomerId") as string;
                }
            }
            return customerId;
        }

        private static readonly ILog _logger = LogManager.GetLogger(typeof(DetectCustomer));
        /// <summary>
        /// Credential and type fields shared by the config readers; they persist across readers
        /// within one instance, so a later reader that sets only some of them reuses the rest.
        /// </summary>
        private String userName = String.Empty;
        private String password = String.Empty;
        private String serverName = String.Empty;
        private String databaseName = String.Empty;
        private String dbType = String.Empty;

        /// <summary>
        /// Created in DetectAndRegisterCustomer before any reader or query touches it.
        /// </summary>
        private DbHelper dbHelper = null;
        private DetectProductsAndComponents detectProductsAndComponents = null;
    }
}

/*
 * Answers license queries for Dorneno products by reaching into the DornenoDoc assembly through
 * reflection. Every public entry point first calls InitLicenseCheckerObject, which runs the
 * private constructor once per process. That constructor fills the static fields with an App
 * object, its connection state, and a ConfigLicense object built from the App's Config. Later
 * calls only read those fields: license checks and key or module lookups go to the ConfigLicense
 * object, and version writes go to the App object. Exceptions are written to Trace, and the public
 * methods return false or an empty string instead of throwing.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;

namespace Dorneno.Outsourcing.Licensing
{
    public class LicenseChecker
    {
        /// <summary>
        /// Set by the first InitLicenseCheckerObject call and never cleared. The constructor
        /// catches its own exceptions, so the instance is assigned even when setup fails. A failed
        /// setup is therefore not retried, and the first caller's section and plugin type decide
        /// the state for the whole process.
        /// </summary>
        private static LicenseChecker licenseChecker = null;

        /// <summary>
        /// Built by reflection from the DornenoDoc assembly so that this library holds no
        /// compile-time reference to it. It stays null when the assembly or the configuration is
        /// missing.
        /// </summary>
        private static object appObj = null;
        /// <summary>
        /// Set as soon as the assembly loads, before any App instance exists, so it can be non-null
        /// while appObj is still null; WriteProductVersion tests both.
        /// </summary>
        private static Type appObjType = null;

        /// <summary>
        /// ConfigLicense instance that answers key, module and license-option queries; created only
        /// when the App object exists and its connection is valid.
        /// </summary>
        private static object configLicObj = null;
        private static Type configLicObjType = null;

        /// <summary>
        /// Result of the data connection's ValidConnection call; it stays false if DataConn is null
        /// or any earlier step throws.
        /// </summary>
        private static bool validConnection = false;

        // The singleton may be called only within this class
        private LicenseChecker()
            : this(string.Empty,string.Empty)
        { }

        /// <summary>
        /// Loads DornenoDoc, picks an App constructor from the arguments and configuration, then
        /// builds ConfigLicense from the App's Config. An empty adminSection means the section is
        /// taken from app settings instead.
        /// </summary>
        private LicenseChecker(string adminSection, string pluginType)
        {
            try
            {
                Assembly asmDoc = null;
                object dataConnObj = null;
                object configObj = null;
                string iniPath = string.Empty;

                if (asmDoc == null)
                {
                    asmDoc = Assembly.LoadWithPartialName("DornenoDoc");

                    if (asmDoc != null)
                    {
                        if (appObj == null)
                        {
                            appObjType = asmDoc.GetType("Dorneno.DornenoApp.App");

                            // A static call, so the target argument is null. If the App type was
                            // not found, appObjType is null and this throws; the outer catch logs
                            // it and appObj stays null.
                            iniPath = (string)appObjType.InvokeMember("GetDornenoAdminIniPath",
                                                                       BindingFlags.InvokeMethod,
                                                                       null,
                                                                       null,
                                                                       null);

                            // The order of precedence is: an explicit section argument, then the
                            // dornenoAdminSection app setting, then USEADMINCONNECT equal to "1",
                            // and finally the whole AppSettings collection. The first three
                            // options also need a non-empty ini path.
                            if (!string.IsNullOrEmpty(iniPath) && !string.IsNullOrEmpty(adminSection))
                            {
                                // if section is default then create appobj without section
                                if (string.Compare(adminSection.ToUpper(), "DEFAULT") == 0)
                                    appObj = Activator.CreateInstance(appObjType, new object[] { iniPath });
                                else
                                    appObj = Activator.CreateInstance(appObjType, new object[] { iniPath, adminSection, pluginType });

                                // Upper-casing makes the DEFAULT match case-insensitive, so
                                // "default" also picks the one-argument constructor; any other
                                // section goes to the three-argument constructor along with
                                // pluginType.
                                Trace.WriteLine(@"App object is created using Section: " + adminSection);
                            }
                            else if (!string.IsNullOrEmpty(iniPath) && !string.IsNullOrEmpty(ConfigurationManager.AppSettings.Get("dornenoAdminSection")))
                            {
                                // Unlike an explicit section, the configured section uses the
                                // two-argument constructor, so pluginType is not passed on this
                                // path.
                                appObj = Activator.CreateInstance(appObjType, new object[] { iniPath, ConfigurationManager.AppSettings.Get("dornenoAdminSection") });

                                Trace.WriteLine(@"App object is created using Section: " + ConfigurationManager.AppSettings.Get("dornenoAdminSection"));
                            }
                            else if (!string.IsNullOrEmpty(iniPath) && !string.IsNullOrEmpty(ConfigurationManager.AppSettings.Get("USEADMINCONNECT")) && string.Compare(ConfigurationManager.AppSettings.Get("USEADMINCONNECT"), "1") == 0)
                            {
                                // USEADMINCONNECT must be exactly "1"; any other value, such as
                                // "true", falls through to the AppSettings constructor.
                                appObj = Activator.CreateInstance(appObjType, new object[] { iniPath });
                            }
                            else
                            {
                                NameValueCollection settings = ConfigurationManager.AppSettings;
                                if (settings != null)
                                {
                                    // If AppSettings were null, appObj stays null and the DataConn
                                    // read below throws, which the catch logs, leaving
                                    // validConnection false.
                                    appObj = Activator.CreateInstance(appObjType, new object[] { settings });
                                }
                            }

                            // DataConn is read as an instance property of the App object; a null
                            // DataConn leaves validConnection false.
                            dataConnObj = appObjType.GetProperty("DataConn").GetValue(appObj, null);
                            if (dataConnObj != null)
                            {
                                validConnection = (bool)dataConnObj.GetType().InvokeMember("ValidConnection",
                                                                                            BindingFlags.InvokeMethod,
                                                                                            null,
                                                                                            dataConnObj,
                                                                                            null);
                            }
                        }

                        // The license object depends on a valid connection. Without one,
                        // configLicObj stays null and every later license query answers false or
                        // an empty string.
                        if (appObj != null && validConnection)
                        {
                            if (configLicObj == null)
                            {
                                configObj = appObjType.GetProperty("Config").GetValue(appObj, null);
                                if (configObj != null)
                                {
                                    // If the ConfigLicense type is not found, CreateInstance
                                    // receives null and throws; the catch logs it and configLicObj
                                    // stays null.
                                    configLicObjType = asmDoc.GetType("Dorneno.DornenoApp.ConfigLicense");
                                    configLicObj = Activator.CreateInstance(configLicObjType, new object[] { configObj });
                                }
                            }
                        }
                        else
                        {
                            // Logged both when no App object was built and when its connection
                            // check returned false.
                            Trace.WriteLine("Database connection to Dorneno is not valid! Please check the configuration required for licensing.");
                        }
                    }
                    else
                    {
                        Trace.WriteLine("DornenoDoc assembly not found!");
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        public static bool IsValidLicense(string productCode)
        {
            try
            {
                // Empty strings for the other fields select the code-only check in the
                // six-argument overload, so no version is written.
                return IsValidLicense(productCode, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return false;
        }

        public static bool IsValidLicense(string productCode, string productId, string productName, string productVersion)
        {
            try
            {
                // The empty section and plugin type let the constructor take its section from app
                // settings, if this call is the one that initialises.
                return IsValidLicense(productCode, productId, productName, productVersion, string.Empty, string.Empty);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return false;
        }

        public static bool IsValidLicense(string productCode, string productId, string productName, string productVersion, string adminSection)
        {
            try
            {
                return IsValidLicense(productCode, productId, productName, productVersion, adminSection, string.Empty);
                
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return false;
        }

        public static bool IsValidLicense(string productCode, string productId, string productName, string productVersion, string adminSection, string pluginType)
        {
            try
            {
                // The section and plugin type have an effect only on the first initialising call
                // in the process.
                InitLicenseCheckerObject(adminSection, pluginType);

                // Only two argument shapes are checked: the code alone, or the code with all three
                // product fields. A mixed call, such as a code plus productId with an empty name,
                // returns false without asking the license object.
                if (!string.IsNullOrEmpty(productCode) && string.IsNullOrEmpty(productId) && string.IsNullOrEmpty(productName) && string.IsNullOrEmpty(productVersion))
                {
                    // check only product code (check only license)
                    if (CheckLicense(productCode))
                        return true;
                }
                else if (!string.IsNullOrEmpty(productId) && !string.IsNullOrEmpty(productName) && !string.IsNullOrEmpty(productVersion) && !string.IsNullOrEmpty(productCode))
                {
                    // check license and write product version on links table
                    if (CheckLicense(productCode))
                    {
                        // The version is written only after the license check passes. Its own init
                        // call finds the singleton already built and does nothing.
                        WriteProductVersion(productId, productName, productVersion);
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

        public static string GetLicenseKey()
        {
            return GetLicenseKey(string.Empty);
        }
        /// <summary>
        /// Only the first initialising call in the process uses dornenoAdminSection. After that,
        /// the same key is returned whatever section is passed.
        /// </summary>
        public static string GetLicenseKey(string dornenoAdminSection)
        {
            try
            {
                InitLicenseCheckerObject(dornenoAdminSection, string.Empty);
                
                // Both fields are null when initialisation failed or the connection was invalid;
                // the method then returns an empty string.
                if (configLicObj != null && configLicObjType != null)
                {
                    PropertyInfo pi = configLicObjType.GetProperty("LicenseKey");
                    string licenseKey = (string)pi.GetValue(configLicObj, null);
                    return licenseKey;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return string.Empty;
        }

        public static string GetModules()
        {
            return GetModules(string.Empty);
        }
        /// <summary>
        /// Follows the same one-time section rule as GetLicenseKey: the section is used only if
        /// this call initialises the singleton.
        /// </summary>
        public static string GetModules(string dornenoAdminSection)
        {
            try
            {
                InitLicenseCheckerObject(dornenoAdminSection, string.Empty);

                if (configLicObj != null && configLicObjType != null)
                {
                    PropertyInfo pi = configLicObjType.GetProperty("Modules");
                    string modules = (string)pi.GetValue(configLicObj, null);
                    return modules;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return string.Empty;
        }

        public static void WriteProductVersion(string productId, string productName, string productVersion)
        {
            try
            {
                // If this is the first call in the process, initialisation uses no section, so the
                // App object is built from app settings or the ini path alone.
                InitLicenseCheckerObject()   ;
                
                if (appObj != null && appObjType != null && validConnection)
                {
                    // If any of the three values is empty, nothing is written and nothing is
                    // traced.
                    if (!string.IsNullOrEmpty(productId) && !string.IsNullOrEmpty(productName) && !string.IsNullOrEmpty(productVersion))
                    {
                        object[] param = new object[3];
                        param[0] = productId;
                        param[1] = productName;
                        param[2] = productVersion;

                        // Calls the App object's instance method WriteLinkVersion with id, name
                        // and version, in that order.
                        appObjType.InvokeMember("WriteLinkVersion", BindingFlags.InvokeMethod, null, appObj, param);

                    }
                }
                else
                {
                    Trace.WriteLine("Database connection to Dorneno is not valid! Please check the configuration required for licensing.");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        private static bool CheckLicense(string productCode)
        {
            try
            {
                // Returns false when initialisation produced no license object or when productCode
                // is empty.
                if (configLicObj != null && configLicObjType != null && !string.IsNullOrEmpty(productCode))
                {
                    return (bool)configLicObjType.InvokeMember("LicenseOptionIsEnabled",
                                                        BindingFlags.InvokeMethod,
                                                        null,
                                                        configLicObj,
                                                        new object[] { productCode });
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
            return false;
        }

        private static void InitLicenseCheckerObject()
        {
            try
            {
                // Used by WriteProductVersion, which has no section or plugin type to pass on.
                InitLicenseCheckerObject(string.Empty, string.Empty);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }
        
        private static void InitLicenseCheckerObject(string adminSection, string pluginType)
        {
            try
            {
                if (licenseChecker == null)
                {
                    licenseChecker = new LicenseChecker(adminSection, pluginType);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }
    }
}

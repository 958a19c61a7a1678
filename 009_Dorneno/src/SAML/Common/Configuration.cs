using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web;
using System.Web.Caching;
using System.Web.Security;
using Dorneno.Shared;
using Dorneno.DornenoDoc;

namespace Dorneno.SAML.Common
{
    public class Configuration
    {
        /// <summary>
        /// "W. Europe Standard Time" is a Windows zone id; where it cannot be found, the local zone
        /// is used instead.
        /// </summary>
        public static readonly TimeZoneInfo NLTimeZone;
        private static readonly ITracer m_trace = Tracer.Create( "Dorneno.SAML.Common.Configuration" );
        private static int m_iProfiling = -1;
        private static Uri m_DataServiceUri = null;
        private static int m_iSessionDataExpiryHours = -1;        
        private static SmtpConfig m_Smtp = null;
        private static int m_iLogErrors = -1;
        private static bool m_bTracingInitialised = false;
        private static DateTime m_dtAzurePublishDate = DateTime.MinValue;

        static Configuration()
        {
            try
            {
                NLTimeZone = TimeZoneInfo.FindSystemTimeZoneById( "W. Europe Standard Time" );
            }
            catch (Exception ex)
            {
                Trace.WriteLine( ex );
                NLTimeZone = TimeZoneInfo.Local;
            }
        }

        /// <summary>
        /// An optional hook that is consulted before AppSettings. A null result falls through to
        /// AppSettings, but an empty string does not.
        /// </summary>
        private static Func<string, string> m_fnGetSetting = null;
        public static Func<string, string> GetSettingFunc 
        { 
            get
            {
                return m_fnGetSetting;
            }
            set
            {
                m_fnGetSetting = value;
            }
        }

        public static string DatabaseConnectionString
        {
            get { return GetConnectionString( null ); }
        }

        public static string MembershipDatabaseConnectionString
        {
            // The membership database name falls back to DBNAME when MEMBERSHIPDBNAME is not set.
            get { return GetConnectionString( null, GetSetting( "MEMBERSHIPDBNAME", GetSetting( "DBNAME", string.Empty ) ) ); }
        }

        public static string ZtcDatabaseConnectionString
        {
            get { return GetConnectionString( "ZTC" ); }
        }

        public static string ZtcMembershipDatabaseConnectionString
        {
            // Both lookups use the "ZTC." prefix, for example "ZTC.MEMBERSHIPDBNAME" and then
            // "ZTC.DBNAME".
            get { return GetConnectionString( "ZTC", GetSetting( "MEMBERSHIPDBNAME", GetSetting( "DBNAME", string.Empty, "ZTC" ), "ZTC" ) ); }
        }

        public static string DornenoOnlineDatabaseConnectionString
        {
            get { return GetConnectionString( "ONLINE", "decosonline" ); }
        }

        public static string EntityDatabaseConnectionString( string sEdmxFileName )
        {
            return string.Format(
                "metadata=res://*/{0}.csdl|res://*/{0}.ssdl|res://*/{0}.msl;provider=System.Data.SqlClient;provider connection string=\"{1}\"",
                Path.GetFileNameWithoutExtension( sEdmxFileName ),
                DatabaseConnectionString
            );
        }

        #region Private methods

        private static string GetConnectionString( string sPrefix )
        {
            string sDatabase = GetSetting( "DBNAME", string.Empty, sPrefix );
            return GetConnectionString( sPrefix, sDatabase );
        }

        private static string GetConnectionString( string sPrefix, string sDatabaseName )
        {
            // With a prefix, the keys become for example "ONLINE.SERVER", "ONLINE.USER" and
            // "ONLINE.PASSWORD".
            string sServer = GetSetting( "SERVER", string.Empty, sPrefix );
            string sUser = GetSetting( "USER", string.Empty, sPrefix );
            string sPass = GetSetting( "PASSWORD", string.Empty, sPrefix );

            // The server name is the decryption key, so encrypted user and password values only
            // decrypt for the server they were encrypted for.
            sUser = TryDecrypt( sUser, sServer );
            sPass = TryDecrypt( sPass, sServer );

            return string.Format(
                "data source={0};initial catalog={1};persist security info=True;user id={2};password={3};MultipleActiveResultSets=True;App=EntityFramework",
                sServer,
                sDatabaseName,
                sUser,
                sPass
            );
        }

        /// <summary>
        /// Returns the input unchanged when it cannot be decrypted, which lets plain-text values in
        /// the settings work as they are.
        /// </summary>
        private static string TryDecrypt( string s, string sDatabaseServer )
        {
            try
            {
                s = Encryption.RijndaelDecrypt( s, sDatabaseServer );
            }
            catch (CryptographicException) { } // ignore, use unencrypted value
            catch (FormatException) { } // ignore, use unencrypted value
            catch (Exception ex) { Trace.Write( ex ); }

            return s;
        }
        #endregion

        #region App settings: retrieve from dedicated storage
        
        /// <summary>
        /// A null or empty setting is treated as missing and the default is returned.
        /// </summary>
        public static string GetSetting( string sSettingName, string sDefaultValue )
        {
            string sSetting = GetSettingInternal( sSettingName );
            if( !string.IsNullOrEmpty( sSetting ) )
            {
                return sSetting;
            }

            return sDefaultValue;
        }
        
        private static string GetSettingInternal( string sName )
        {
            string sSetting = null;
            try
            {
                // Get setting from Dorneno.SAML.Common app context, but don't fail
                // in case of error (e.g. if really null)
                try
                {
                    if (GetSettingFunc != null)
                    {
                        sSetting = GetSettingFunc( sName );
                    }
                }
                catch (Exception ex)
                {
                    m_trace.Warn( "An exception occurred in GetSettingFunc while trying to retrieve a value for setting '{0}': {1}", sName, ex );
                }

                // Fall back to a setting from the app's own config file:
                if (sSetting == null)
                {
                    sSetting = ConfigurationManager.AppSettings[sName];
                }
            }
            catch (Exception ex)      // probably configuration settings file is missing or invalid 
            {
                m_trace.Error( "Unable to retrieve value for setting '{0}': {1}", sName, ex );
            }
            return sSetting;
        }

        /// <summary>
        /// A null or empty prefix uses the plain name; otherwise the name becomes "PREFIX.NAME".
        /// </summary>
        public static string GetSetting( string sSettingName, string sDefaultValue, string sSettingPrefix )
        {
            if( !string.IsNullOrEmpty( sSettingPrefix ) )
            {
                sSettingName = sSettingPrefix + "." + sSettingName;
            }

            return GetSetting( sSettingName, sDefaultValue );
        }
        #endregion

        public static void SetErrorLogging( string sApplicationName )
        {
            return;
        }

        [Obsolete]
        public static void AddTraceListener( string sApplicationName, string sPath )
        {
            try
            {
                // Only install if this was not done before.
                // And only if a path was configured to write tracing info to.
                if (!m_bTracingInitialised && !string.IsNullOrEmpty( sPath ))
                {
                    // Remember the fact that we were here before already.
                    m_bTracingInitialised = true;

                    if (!Directory.Exists( sPath ))
                    {
                        Directory.CreateDirectory( sPath );
                    }

                    Trace.AutoFlush = true;

                    // Output trace information to file:
                    XmlTraceListener xmlTraceListener = new XmlTraceListener( sApplicationName, sPath );
                    Trace.Listeners.Add( xmlTraceListener );

                    // First line had better be about this install itself.
                    Trace.WriteLine( "Added trace listener for " + sApplicationName );
                }
            }
            catch
            {
                // Ignore errors: tracing is optional.
            }
        }

        public static bool LogErrors
        {
            get
            {
                try
                {
                    // Cached after the first read as -1 unset, 0 false, 1 true; later changes to
                    // the setting are not seen.
                    if (m_iLogErrors < 0)
                    {
                        m_iLogErrors = DornenoGlobal.ConvertNullToBool( GetSetting( "ERRORLOGGING", "false" ) ) ? 1 : 0;
                    }
                }
                catch
                {
                }
                return (m_iLogErrors > 0);
            }
        }

        public static bool RunningInAzure
        {
            get
            {
                try
                {
                    // Determine Azure environment by checking the presence of some file that tells about it:
                    string sRootPath = Path.GetPathRoot( AppDomain.CurrentDomain.BaseDirectory );
                    if (!string.IsNullOrEmpty( sRootPath ))
                    {
                        // Azure is detected by RoleModel.xml at the root of the drive holding the
                        // application.
                        return File.Exists( Path.Combine(sRootPath, "RoleModel.xml") );
                    }
                }
                catch
                {
                }
                return false;
            }
        }

        public static DateTime AzurePublishDate
        {
            get
            {
                try
                {
                    // Cached once it is read; when the file is missing, GetLastWriteTimeUtc
                    // returns a fixed 1601 date rather than MinValue, and that value is cached.
                    if (m_dtAzurePublishDate == DateTime.MinValue)
                    {
                        // The publish date is the last write time of the Azure role model file:
                        string sRootPath = Path.GetPathRoot( AppDomain.CurrentDomain.BaseDirectory );
                        if (!string.IsNullOrEmpty( sRootPath ))
                        {
                            m_dtAzurePublishDate = File.GetLastWriteTimeUtc( Path.Combine(sRootPath, "RoleModel.xml" ) );
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine( ex );
                }
                return m_dtAzurePublishDate;
            }
        }

        public static void SetFormsAuthenticationRequireSSL()
        {
            try
            {
                // Aligns FormsAuthentication.RequireSSL with whether the current request uses
                // HTTPS. It is static state, so it affects every site in the AppDomain.
                if ((HttpContext.Current != null) && (HttpContext.Current.Request != null) && 
                     (HttpContext.Current.Request.IsSecureConnection != FormsAuthentication.RequireSSL))
                {
                    // Microsoft does not provide the RequireSSL property of FormsAuthentication tot enable changing its value dynamically, e.g. when switching between 
                    // sites managed on the same Azure environment some of which use HTTP only while others use HTTPS too.
                    // The reason given for NOT offering an option to set this value programmatically is:
                    // "This would allow someone to send a request with a BeginRequest event handler to set { RequiredSSL } to false and gain access to
                    // a secure page"
                    // Don't think so: in that situation security is already compromised since the someone would have to know exactly which event to hook to break in
                    // The manual has this to say about the { AllowInsecureTraffic } attribute:
                    // "To help prevent spoofing by malicious users, the right to set this attribute to true is restricted to computers running in full trust."
                    // However, we cannot set { RequiredSSL } at the config file to false for the entire server. Because in the case of Azure some sites (e.g. t01)
                    // should be HTTP only, while other sites (e.g. idp with IDSU) should only be served through HTTPS.
                    //
                    // This resolution involves direct access to the relevant static field, which is against the logical design of this class. 
                    // However, we have no other choice left.
                    //
                    // NOTE: make sure that the name of the field as defined here, has not changed in subsequent releases of the FormsAuthentication class.
                    const string REQUIRESSLFIELD = "_RequireSSL";

                    // Look up the private static field that backs FormsAuthentication.RequireSSL.
                    FieldInfo fieldInfo = typeof( FormsAuthentication ).GetField( REQUIRESSLFIELD, BindingFlags.NonPublic | BindingFlags.Static );

                    // Only set it when the field exists in this framework version.
                    if (fieldInfo != null)
                    {
                        // Changes process-wide static state; concurrent HTTP and HTTPS requests
                        // will each switch it to their own value.
                        fieldInfo.SetValue( null, HttpContext.Current.Request.IsSecureConnection );
                    }
                }
            }
            catch(Exception ex)
            {
                Trace.Write( ex );
            }
        }

        public static bool Profiling
        {
            get
            {
                // Cached after the first read, like LogErrors.
                if (m_iProfiling < 0)
                {
                    m_iProfiling = DornenoGlobal.ConvertNullToBool( GetSetting( "PROFILING", "false" ) ) ? 1 : 0;
                }
                return (m_iProfiling > 0);
            }
        }

        public static int SessionDataExpiryHours
        {
            get
            {
                if (m_iSessionDataExpiryHours < 0)
                {
                    // Clamped to at least 1 hour, so 0 or a negative value becomes 1. It is cached
                    // after the first read.
                    m_iSessionDataExpiryHours = Math.Max( 1, DornenoGlobal.ConvertNullToInt32( GetSetting( "SESSIONDATAEXPIRYHOURS", "24" ) ) );
                }
                return m_iSessionDataExpiryHours;
            }
        }

        public static string BaseUrl
        {
            get
            {
                try
                {
                    if (HttpContext.Current != null && HttpContext.Current.Request != null)
                    {
                        // Combining Url with RawUrl gives the URL as the client sent it.
                        UriBuilder ub = new UriBuilder( new Uri( HttpContext.Current.Request.Url, HttpContext.Current.Request.RawUrl ) );

                        // Set the original request application path.
                        ub.Path = HttpContext.Current.Request.ApplicationPath;

                        // Clear the query and fragment portions.
                        ub.Query = null;
                        ub.Fragment = null;

                        return ub.Uri.AbsoluteUri;
                    }
                }
                catch (Exception ex)
                {
                    Trace.Write( ex );
                }

                return string.Empty;
            }
        }

        #region IOS helpers

        private static string GetUserAgent( HttpContext context )
        {
            if (context != null && context.Request != null && context.Request.Headers != null)
            {
                return DornenoGlobal.ConvertNullAndTrim( context.Request.Headers["User-Agent"] );
            }
            return null;
        }

        public static bool IsIOS
        {
            get
            {
                try
                {
                    string sUserAgent = GetUserAgent( HttpContext.Current );
                    // Matches regardless of case, so "(iP" matches "(ip".
                    return ((sUserAgent != null) && (sUserAgent.Length > 0) && (sUserAgent.IndexOf( "(ip", StringComparison.OrdinalIgnoreCase ) >= 0) && (sUserAgent.IndexOf( "webkit", StringComparison.OrdinalIgnoreCase ) >= 0));
                }
                catch (Exception ex)
                {
                    Trace.Write( ex );
                }
                return false;
            }
        }
        #endregion

        public static Uri DataServiceUri
        {
            get
            {
                // Cached for the process lifetime; an invalid setting throws UriFormatException on
                // every access.
                if (m_DataServiceUri == null)
                {
                    m_DataServiceUri = new Uri( Configuration.GetSetting( "DataServiceUri", "https://idp.online-service.example/IdentityDataService.svc" ) );
                }
                return m_DataServiceUri;
            }
        }

        public static bool IsIIS
        {
            get
            {
                try
                {
                    if (Process.GetCurrentProcess().ProcessName.Contains( "w3wp" ))
                    {
                        // We are running in IIS:
                        return true;
                    }
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// Return the customer guid of this installation, as configured in the settings.
        /// </summary>
        public static Guid DornenoGuid
        {
            get
            {
                try
                {
                    // A setting that is not a valid Guid falls back to the built-in default.
                    return new Guid( Configuration.GetSetting( "DornenoCustomerGuid", "26A752F1-B406-4B79-8AA9-4064A52C6A86" ) );
                }
                catch (Exception ex)
                {
                    Trace.WriteLine( ex );
                }

                return new Guid( "26A752F1-B406-4B79-8AA9-4064A52C6A86" );
            }
        }

        public static string LicenseKeyGeneratorToken
        {
            get
            {
                // A licenseKeyGeneratorToken is a string to use when sending license request messages to a web service. 
                // This should allow the web service to 'authenticate' users, to avoid cheating by generating their own license keys.
                return GetSetting( "LicenseKeyGeneratorToken", "LICENSE_TOKEN_PLACEHOLDER" );
            }
        }

        public static string LicenseRegistrationUrl
        {
            get
            {
                return GetSetting( "LicenseRegistrationUrl", "https://casesystem.example/aspx/LicenseRegistration.asmx" );
            }
        }

        public static string[] AllowedIPs
        {
            get
            {
                string sIPs = GetSetting( "AllowedIPs", string.Empty );
                // Entries are separated by '|'; an empty setting gives an empty array, never null.
                return string.IsNullOrEmpty( sIPs ) ? new string[] { } : sIPs.Split( '|' );
            }
        }

        public static string[] AllowedHostNames
        {
            get
            {
                string sHostNames = GetSetting( "AllowedHostNames", string.Empty );
                return string.IsNullOrEmpty( sHostNames ) ? new string[] { } : sHostNames.Split( '|' );
            }
        }

        public static string[] DisallowedEmailDomains
        {
            get
            {
                // A setting with an explicit value replaces this whole default list rather than
                // adding to it.
                string sDisallowedDomains = GetSetting( "DisallowedEmailDomains", "gmail.com|hotmail.com|outlook.com|planet.nl|yahoo.com|quicknet.nl|hetnet.nl|mail.ru" );
                return String.IsNullOrEmpty( sDisallowedDomains ) ? new string[] { } : sDisallowedDomains.Split( '|' );
            }
        }

        public static string[] ImportExcludeDomains
        {
            get
            {
                string sExcluded = GetSetting( "ImportExcludeDomains", string.Empty );
                return string.IsNullOrEmpty( sExcluded ) ? new string[]{} : sExcluded.Split( '|' );
            }
        }

        public static bool IsDigidUrl( string sUrl )
        {
            // Requires a match after position 0 and is case-sensitive.
            return sUrl != null && sUrl.IndexOf( "digid.nl" ) > 0;
        }

        public static string DigidSectorCode
        {
            get { return "S00000000"; }
        }

        public static string GetCommonDomain( string sUrl )
        {
            if (Uri.IsWellFormedUriString( sUrl, UriKind.Absolute ))
            {
                Uri uri = new Uri( sUrl );
                string[] asPart = uri.Host.Split( new char[] { '.' } );
                string sCommonDomain = string.Empty;
                for (int i = Math.Max( asPart.Length - 2, 0 ); i < asPart.Length; i++)
                {
                    sCommonDomain += "." + asPart[i];
                }
                return sCommonDomain;
            }
            return null;
        }

        public static int PasswordExpirationDays
        {
            get
            {
                int iPasswordExpirationDays;
                // Non-numeric or negative values fall back to 180; 0 is accepted.
                if (!int.TryParse( GetSetting( "PasswordExpirationDays", "180" ), out iPasswordExpirationDays ) || iPasswordExpirationDays < 0)
                {
                    iPasswordExpirationDays = 180;
                }

                return iPasswordExpirationDays;
            }
        }

        public static int PasswordResetLinkExpirationHours
        {
            get
            {
                int iPasswordResetLinkExpirationHours;
                // Values under 1 fall back to 12 hours.
                if (!int.TryParse( GetSetting( "PasswordResetLinkExpirationHours", "12" ), out iPasswordResetLinkExpirationHours ) || iPasswordResetLinkExpirationHours < 1)
                {
                    iPasswordResetLinkExpirationHours = 12;
                }

                return iPasswordResetLinkExpirationHours;
            }
        }

        public static int PasswordMinLength
        {
            get
            {
                int iPasswordMinLength;
                // Values below 8 are raised to 8, so the setting can only strengthen the minimum.
                if( !int.TryParse( GetSetting( "PasswordMinLength", "8" ), out iPasswordMinLength ) || iPasswordMinLength < 8 )
                {
                    iPasswordMinLength = 8;
                }

                return iPasswordMinLength;
            }
        }

        public static string PasswordSpecialChars
        {
            get
            {
                return GetSetting( "PasswordSpecialChars", "!@#$%&*?|.,-=+_<>" );
            }
        }

        public static SmtpConfig SMTP
        {
            get
            {
                // Created lazily without locking, so concurrent first calls may create more than
                // one instance.
                if (m_Smtp == null)
                {
                    m_Smtp = new SmtpConfig();
                }
                return m_Smtp;
            }
        }

        public static System.Configuration.Configuration ReadConfigFile( string sFile )
        {
            try
            {
                // A "~" path is mapped only inside a web request; sFile must not be null.
                if (sFile.StartsWith( "~" ) && (HttpContext.Current != null))
                {
                    sFile = HttpContext.Current.Server.MapPath( sFile );
                }
                if (File.Exists( sFile ))
                {
                    ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                    map.ExeConfigFilename = sFile;

                    return ConfigurationManager.OpenMappedExeConfiguration( map, ConfigurationUserLevel.None );
                }
            }
            catch (Exception ex)
            {
                Trace.Write( ex );
            }
            // Returns null when the file does not exist or cannot be read.
            return null;
        }

        public static bool ConnectEnabled
        {
            get
            {
                // The setting disables the feature, so it is enabled unless DisableConnect is
                // true.
                return !DornenoGlobal.ConvertNullToBool( GetSetting( "DisableConnect", "false" ) );
            }
        }

        /// <summary>
        /// These login throttling limits are read on every access and not validated, so 0 or
        /// negative values pass through unchanged.
        /// </summary>
        public static int UserCoolDownAttempts
        {
            get { return DornenoGlobal.ConvertNullToInt32( GetSetting( "UserCoolDownAttempts", "10" ) ); } 
        }

        public static int IPCoolDownAttempts
        {
            get { return DornenoGlobal.ConvertNullToInt32( GetSetting( "IPCoolDownAttempts", "50" ) ); } 
        }

        public static int UserDisableAttempts
        {
            get { return DornenoGlobal.ConvertNullToInt32( GetSetting( "UserDisableAttempts", "20" ) ); } 
        }

        public static int UserLoginDelayMilliSeconds
        {
            get { return DornenoGlobal.ConvertNullToInt32( GetSetting( "UserLoginDelayMilliSeconds", "1000" ) ); }
        }

        public static int IPLoginDelayMilliSeconds
        {
            get { return DornenoGlobal.ConvertNullToInt32( GetSetting( "IPLoginDelayMilliSeconds", "100" ) ); }
        }

        /// <summary>
        /// 900 seconds is 15 minutes.
        /// </summary>
        public static int CoolDownPeriodSeconds
        {
            get { return DornenoGlobal.ConvertNullToInt32( GetSetting( "CoolDownPeriodSeconds", "900" ) ); }
        }

        public static string DornenoAdminEmail
        {
            get { return Configuration.GetSetting("DornenoAdminEmail", "products@company.example;sysadmin@company.example"); }
        }
    }
}

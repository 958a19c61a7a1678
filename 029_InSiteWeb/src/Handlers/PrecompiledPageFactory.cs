/*
 * Turns requests for precompiled pages into handler instances built from types inside assemblies.
 * GetHandler reads either an encrypted "d" query value, decrypted through the framework's
 * non-public static Page.DecryptString, or the plain "wapllibrary" and "waplpath" values. It then
 * loads the assembly, requires a matching PrecompiledPageAttribute on it, and creates the named
 * type as the IHttpHandler. Plain requests also need that attribute's AllowUnencryptedAccess flag,
 * and requests with neither form get a null handler.
 */
using System;
using System.Globalization;
using System.Web;
using System.Reflection;
using System.Web.UI;

namespace InSite.Web.Handlers
{
    public class PrecompiledPageFactory : IHttpHandlerFactory
    {
        private MethodInfo _decryptStringMethodInfo;

        /// <summary>
        /// The reflection lookup runs once per factory, so a framework without this method fails at
        /// construction rather than on each request.
        /// </summary>
        public PrecompiledPageFactory()
        {
            _decryptStringMethodInfo = typeof(Page).GetMethod("DecryptString", BindingFlags.Static | BindingFlags.NonPublic);
            if (_decryptStringMethodInfo == null)
                throw new Exception("Could not reflect the Page.DecryptString method");
        }

        public IHttpHandler GetHandler(HttpContext context, string requestType, string url, string pathTranslated)
        {
            // For encrypted requests
            string encryptedAssemblyName = context.Request.QueryString["d"];

            // For .dll (unencrypted) requests
            string assemblyName;
            string typeName;
            bool requireUnencryptedKey;

            Assembly resourceAssembly = null;

            if (!string.IsNullOrEmpty(encryptedAssemblyName)) {
                string decodedQueryValue = DecryptString(encryptedAssemblyName);

                // The decrypted value is one key character, the assembly name, '|', then the type
                // name; "pMyLib|MyLib.Pages.Report" gives start 6, key 'p', assembly "MyLib" and
                // type "MyLib.Pages.Report". With no '|', start is -1 and Substring throws.
                int start = decodedQueryValue.IndexOf('|');
                char keyType = decodedQueryValue[0];
                assemblyName = decodedQueryValue.Substring(1, start - 1);
                typeName = decodedQueryValue.Substring(start + 1);
                requireUnencryptedKey = false;

                if (string.IsNullOrEmpty(assemblyName))
                    throw new HttpException(string.Format("Assembly named '{0}' not found.", assemblyName));
                if (string.IsNullOrEmpty(typeName))
                    throw new HttpException(string.Format("Type named '{0}' not found.", typeName));

                // 'p' loads the assembly by the name as given, 'f' expects the four-part form
                // parsed by LoadAssemblyFromFullName, and any other key throws.
                switch (keyType) {
                    case 'p':
                        resourceAssembly = Assembly.Load(assemblyName);
                        break;
                    case 'f':
                        resourceAssembly = LoadAssemblyFromFullName(assemblyName);
                        break;
                    default:
                        throw new NotImplementedException("Loading from the System.Web assembly is not supported.");
                }
            } else {
                // Both plain values must be present; the path uses slashes between namespace
                // parts, so "MyLib/Pages/Report" becomes "MyLib.Pages.Report".
                if (!string.IsNullOrEmpty(context.Request.QueryString["wapllibrary"]) &&
                !string.IsNullOrEmpty(context.Request.QueryString["waplpath"])) {
                    assemblyName = context.Request.QueryString["wapllibrary"];
                    typeName = context.Request.QueryString["waplpath"].Replace('/', '.');
                    requireUnencryptedKey = true;

                    if (string.IsNullOrEmpty(assemblyName))
                        throw new HttpException(string.Format("Assembly named '{0}' not found.", assemblyName));
                    if (string.IsNullOrEmpty(typeName))
                        throw new HttpException(string.Format("Type named '{0}' not found.", typeName));

                    resourceAssembly = Assembly.Load(assemblyName);
                } else {
                    // Neither form is present, so no handler is produced.
                    return null;
                }
            }

            if (resourceAssembly == null)
                throw new HttpException(string.Format("Could not load assembly using the name {0}.", assemblyName));

            // The assembly must list this exact type name, and for plain requests the matching
            // entry must also opt in to unencrypted access.
            if (!AssemblyContainsPrecompiledPageAttribute(resourceAssembly, typeName, requireUnencryptedKey))
                throw new HttpException(string.Format("Assembly '{0}' did not contain a matching {2} PrecompiledPageAttribute for '{1}'",
                    assemblyName, 
                    typeName, 
                    requireUnencryptedKey ? " unencrpyed" : ""));
            
            // CreateInstance returns null when the assembly has no such type, which is caught
            // next; a type that exists but is not an IHttpHandler fails at the cast instead.
            IHttpHandler httpHandler = (IHttpHandler)resourceAssembly.CreateInstance(typeName);
            if (httpHandler == null)
                throw new HttpException(String.Format("Could not create an instance of a class that impliements IHttpHandler using the type name {0}.", typeName));

            return httpHandler;
        }

        /// <summary>
        /// Handlers are never pooled here, so there is nothing to release.
        /// </summary>
        public void ReleaseHandler(IHttpHandler handler)
        {
        }

        private string DecryptString(string s)
        {
            return (string)_decryptStringMethodInfo.Invoke(null, new object[] { s });
        }

        // Loads an assembly from a "name,version,culture,publicKeyToken" description
        private static Assembly LoadAssemblyFromFullName(string fullName)
        {
            string[] nameParts = fullName.Split(',');
            if (nameParts.Length != 4)
                throw new HttpException("Invalid PrecompiledPage resource request.");

            AssemblyName name = new AssemblyName();
            name.Name = nameParts[0];
            name.Version = new Version(nameParts[1]);

            string culture = nameParts[2];
            if (culture.Length > 0)
                name.CultureInfo = new CultureInfo(culture);
            else
                name.CultureInfo = CultureInfo.InvariantCulture;

            string token = nameParts[3];
            byte[] publicKeyToken = new byte[token.Length / 2];
            for (int index = 0; index < publicKeyToken.Length; index++)
                publicKeyToken[index] = byte.Parse(token.Substring(index * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            name.SetPublicKeyToken(publicKeyToken);

            return Assembly.Load(name);
        }

        /// <summary>
        /// Scans every assembly-level attribute, because several can exist, one per page type. The
        /// name comparison is exact, case included.
        /// </summary>
        private bool AssemblyContainsPrecompiledPageAttribute(Assembly resourceAssembly, string pageTypeName, bool requireUnencryptedAccess) {
            object[] attributes = resourceAssembly.GetCustomAttributes(false);
            foreach (object attribute in attributes) {
                PrecompiledPageAttribute pattribute = attribute as PrecompiledPageAttribute;
                if (pattribute != null && 
                    pattribute.PageTypeName == pageTypeName && 
                    (!requireUnencryptedAccess || pattribute.AllowUnencryptedAccess))
                    return true;
            }

            return false;
        }
    }
}

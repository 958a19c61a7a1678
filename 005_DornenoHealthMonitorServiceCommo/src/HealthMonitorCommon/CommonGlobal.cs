using System;
using System.IO;

namespace Dorneno.HealthMonitor.Common
{
    public static class CommonGlobal
    {
        /// <summary>The id that server registration stored in the registry; Guid.Empty before that.</summary>
        public static Guid ServerId
        {
            get
            {
                Guid id;
                return Guid.TryParse(Convert.ToString(RegistryHelper.GetRegistryValue("ServerId")), out id) ? id : Guid.Empty;
            }
        }

        public static string ServerName { get; set; }

        /// <summary>
        /// A web application's assemblies lie in its bin folder; an assembly not found there is
        /// looked for in the application's own folder. The caller checks that the file exists.
        /// </summary>
        public static string GetAssemblyPathForIISApps(string physicalPath, string assemblyName)
        {
            string root = Environment.ExpandEnvironmentVariables(physicalPath ?? string.Empty);
            string inBin = Path.Combine(root, "bin", assemblyName ?? string.Empty);
            return File.Exists(inBin) ? inBin : Path.Combine(root, assemblyName ?? string.Empty);
        }
    }
}

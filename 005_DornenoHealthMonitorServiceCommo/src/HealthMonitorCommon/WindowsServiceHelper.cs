using System;
using System.Diagnostics;
using System.IO;

namespace Dorneno.HealthMonitor.Common
{
    /// <summary>
    /// Finds a service by its running process. On Windows the process bears the service exe's
    /// name; under Mono the process is the runtime (mono, mono-service) and the service exe is one
    /// of its arguments, read from /proc. A service that is not running is reported Stopped and
    /// not found, as its path can't be told without the service control manager.
    /// </summary>
    public static class WindowsServiceHelper
    {
        public static WindowsServiceInfo GetServiceInfo(string processName, string assemblyName, bool readFileDetails)
        {
            WindowsServiceInfo info = new WindowsServiceInfo { Name = processName, State = "Stopped", ProcessId = -1 };
            foreach (Process process in Process.GetProcesses())
            {
                using (process)
                {
                    string path = null;
                    try
                    {
                        path = FindExecutable(process, processName, assemblyName);
                    }
                    catch (Exception)
                    {
                        // exited meanwhile, or not ours to read
                    }
                    if (path == null || info.Exists)
                        continue;
                    info.Path = path;
                    info.ProcessId = process.Id;
                    info.State = "Running";
                    info.Exists = true;
                }
            }
            if (info.Exists && readFileDetails && File.Exists(info.Path))
            {
                info.Version = FileVersionInfo.GetVersionInfo(info.Path).FileVersion;
                info.LastModified = File.GetLastWriteTime(info.Path);
            }
            return info;
        }

        private static string FindExecutable(Process process, string processName, string assemblyName)
        {
            string cmdline = "/proc/" + process.Id + "/cmdline";
            if (File.Exists(cmdline))
            {
                if (string.IsNullOrEmpty(assemblyName))
                    return null;
                string[] args = File.ReadAllText(cmdline).Split('\0');
                // the runtime (mono …) running it, not a wrapper such as timeout or sudo
                if (!Path.GetFileName(args[0]).StartsWith("mono", StringComparison.Ordinal) && !string.Equals(Path.GetFileName(args[0]), assemblyName, StringComparison.OrdinalIgnoreCase))
                    return null;
                foreach (string arg in args)
                {
                    if (arg.Length > 0 && string.Equals(Path.GetFileName(arg), assemblyName, StringComparison.OrdinalIgnoreCase))
                    {
                        string cwd = process.Id == Process.GetCurrentProcess().Id ? Environment.CurrentDirectory : "/proc/" + process.Id + "/cwd";
                        return Path.GetFullPath(Path.Combine(cwd, arg));
                    }
                }
                return null;
            }
            if (!string.IsNullOrEmpty(processName) && string.Equals(process.ProcessName, processName, StringComparison.OrdinalIgnoreCase))
                return process.MainModule.FileName;
            return null;
        }
    }
}

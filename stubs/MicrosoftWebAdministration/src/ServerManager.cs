// Stand-in for IIS administration (Microsoft.Web.Administration), which can't be had here: reads
// sites and application pools from an IIS-style applicationHost.config whose path is a setting
// (env IIS_APPLICATIONHOST_CONFIG, else appSettings IisApplicationHostConfig); none without one.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown
    }

    public sealed class ServerManager
    {
        private ServerManager(XElement host, string baseFolder)
        {
            // A relative physicalPath is made full against the config file's folder here, while
            // IIS returns the attribute as written; paths holding % are left unexpanded in both.
            Func<string, string> full = p => string.IsNullOrEmpty(p) || Path.IsPathRooted(p) || p.Contains("%") ? p : Path.GetFullPath(Path.Combine(baseFolder, p));
            Sites = host.Elements("sites").Elements("site").Select(s => new Site(
                s.Elements("application").Select(a => new Application(
                    (string)a.Attribute("path"),
                    (string)a.Attribute("applicationPool") ?? "DefaultAppPool",
                    a.Elements("virtualDirectory").Select(v => new VirtualDirectory(full((string)v.Attribute("physicalPath")), v.Elements().ToList())).ToList()
                )).ToList()
            )).ToList();
            // State is taken only from the autoStart attribute here (false gives Stopped, anything
            // else Started), whereas IIS reports the pool's actual running state.
            ApplicationPools = new ApplicationPoolCollection(host.Elements("applicationPools").Elements("add").Select(p => new ApplicationPool(
                (string)p.Attribute("name"),
                string.Equals((string)p.Attribute("autoStart"), "false", StringComparison.OrdinalIgnoreCase) ? ObjectState.Stopped : ObjectState.Started)));
        }

        /// <summary>Only this machine can be read; the name is not used.</summary>
        public static ServerManager OpenRemote(string serverName)
        {
            string path = Environment.GetEnvironmentVariable("IIS_APPLICATIONHOST_CONFIG");
            if (string.IsNullOrEmpty(path))
                path = ConfigurationManager.AppSettings["IisApplicationHostConfig"];
            if (string.IsNullOrEmpty(path))
                return new ServerManager(new XElement("system.applicationHost"), Environment.CurrentDirectory);
            path = Path.GetFullPath(path);
            XElement host = XDocument.Load(path).Root.Element("system.applicationHost") ?? new XElement("system.applicationHost");
            return new ServerManager(host, Path.GetDirectoryName(path));
        }

        public IList<Site> Sites { get; }
        public ApplicationPoolCollection ApplicationPools { get; }
    }

    public sealed class Site
    {
        internal Site(IList<Application> applications)
        {
            Applications = applications;
        }

        public IList<Application> Applications { get; }
    }

    public sealed class Application
    {
        internal Application(string path, string applicationPoolName, IList<VirtualDirectory> virtualDirectories)
        {
            Path = path;
            ApplicationPoolName = applicationPoolName;
            VirtualDirectories = virtualDirectories;
        }

        public string Path { get; }
        public string ApplicationPoolName { get; }
        public IList<VirtualDirectory> VirtualDirectories { get; }
    }

    public sealed class VirtualDirectory
    {
        internal VirtualDirectory(string physicalPath, IList<XElement> childElements)
        {
            PhysicalPath = physicalPath;
            ChildElements = childElements;
        }

        public string PhysicalPath { get; }
        /// <summary>The child elements of the virtualDirectory element in the config file.</summary>
        public IList<XElement> ChildElements { get; }
    }

    public sealed class ApplicationPool
    {
        internal ApplicationPool(string name, ObjectState state)
        {
            Name = name;
            State = state;
        }

        internal string Name { get; }
        public ObjectState State { get; }
    }

    public sealed class ApplicationPoolCollection
    {
        private readonly List<ApplicationPool> _pools;

        internal ApplicationPoolCollection(IEnumerable<ApplicationPool> pools)
        {
            _pools = pools.ToList();
        }

        /// <summary>The pool of that name (ignoring case), or null.</summary>
        public ApplicationPool this[string name] => _pools.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}

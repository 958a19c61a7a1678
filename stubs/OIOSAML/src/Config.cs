// Stand-in for OIOSAML.NET's configuration reader (see ABOUT.md).
using System;
using System.Configuration;
using System.Xml;

namespace dk.nita.saml20.config
{
    /// <summary>
    /// The handler of the config section "SAML20Federation" and the way to read it.
    /// </summary>
    public class ConfigurationReader : IConfigurationSectionHandler
    {
        public const string SECTIONNAME = "SAML20Federation";

        /// <summary>
        /// The federation configuration of the application's config file.
        /// </summary>
        public static T GetConfig<T>() where T : class
        {
            object oSection = ConfigurationManager.GetSection(SECTIONNAME);
            T config = oSection as T;
            if (config == null)
            {
                throw new ConfigurationErrorsException("The configuration section " + SECTIONNAME + " of type " + typeof(T).Name + " is missing");
            }
            return config;
        }

        public object Create(object parent, object configContext, XmlNode section)
        {
            SAML20FederationConfig config = new SAML20FederationConfig();
            foreach (XmlNode node in section.ChildNodes)
            {
                // Unlike OIOSAML.NET, which reads many more elements of this section, this stub
                // keeps only the id and server attributes of ServiceProvider, and a later
                // ServiceProvider element replaces an earlier one.
                if (node.NodeType == XmlNodeType.Element && node.LocalName == "ServiceProvider")
                {
                    config.ServiceProvider = new ServiceProviderElement
                    {
                        ID = node.Attributes["id"]?.Value,
                        Server = node.Attributes["server"]?.Value,
                    };
                }
            }
            if (config.ServiceProvider == null)
            {
                throw new ConfigurationErrorsException("The section " + SECTIONNAME + " has no ServiceProvider element", section);
            }
            return config;
        }
    }

    public class SAML20FederationConfig
    {
        public ServiceProviderElement ServiceProvider { get; set; }
    }

    /// <summary>
    /// &lt;ServiceProvider id="urn:…" server="https://…" /&gt;
    /// </summary>
    public class ServiceProviderElement
    {
        public string ID { get; set; }
        public string Server { get; set; }
    }
}

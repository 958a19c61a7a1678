// Stand-in for OIOSAML.NET's SAML identity (see ABOUT.md).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Web;
using dk.nita.saml20.Schema.Core;

namespace dk.nita.saml20.identity
{
    /// <summary>
    /// The signed-in user with the attributes the identity provider asserted.
    /// </summary>
    public class Saml20Identity : GenericIdentity
    {
        private readonly Dictionary<string, List<SamlAttribute>> m_dictAttributes = new Dictionary<string, List<SamlAttribute>>();

        public Saml20Identity(string sName, IEnumerable<KeyValuePair<string, string[]>> attributes)
            : base(sName, "urn:oasis:names:tc:SAML:2.0")
        {
            foreach (var attribute in attributes ?? Enumerable.Empty<KeyValuePair<string, string[]>>())
            {
                List<SamlAttribute> list;
                if (!m_dictAttributes.TryGetValue(attribute.Key, out list))
                {
                    m_dictAttributes[attribute.Key] = list = new List<SamlAttribute>();
                }
                list.Add(new SamlAttribute { Name = attribute.Key, AttributeValue = attribute.Value });
            }
        }

        /// <summary>
        /// The identity of the current request: the request's user when that is a SAML identity.
        /// </summary>
        public static Saml20Identity Current
        {
            get
            {
                HttpContext context = HttpContext.Current;
                return context?.User?.Identity as Saml20Identity;
            }
        }

        public static bool IsInitialized()
        {
            return Current != null;
        }

        public bool HasAttribute(string sName)
        {
            return m_dictAttributes.ContainsKey(sName);
        }

        /// <summary>
        /// The attributes with this name (KeyNotFoundException when there is none).
        /// </summary>
        public List<SamlAttribute> this[string sName]
        {
            get { return m_dictAttributes[sName]; }
        }
    }
}

namespace dk.nita.saml20.Schema.Core
{
    public class SamlAttribute
    {
        public string Name { get; set; }
        public string[] AttributeValue { get; set; }
    }
}

/*
 * Supplies the signed-in user's SAML attribute values and the service provider's configured ID and
 * base address. Attribute reads go through GetSamlAttributeArray, which takes the first attribute
 * of a name from Saml20Identity.Current, and then GetSamlAttribute, which takes that attribute's
 * first value. Both log any exception through Trace and return null, so callers see a missing
 * identity and a failure the same way. The ID and base address come from SAML20FederationConfig.
 */
using System;
using System.Diagnostics;
using System.Web;
using dk.nita.saml20.config;
using dk.nita.saml20.identity;

namespace Dorneno.SAML.ServiceProvider
{
	public class SamlClient
	{
		/// <summary>
		/// Static cache shared by all requests. A null result from the config read is not kept, so
		/// the read is tried again on the next access.
		/// </summary>
		private static string m_sServiceProviderID;

		public static string ServiceProviderID
		{
			get
			{
				if (m_sServiceProviderID == null)
				{
					m_sServiceProviderID = GetServiceProviderID();
				}
				return m_sServiceProviderID;
			}
		}

		/// <summary>
		/// Returns Guid.Empty when there is no HTTP context or user, or when neither the identity
		/// name nor the SAML attribute parses as a Guid.
		/// </summary>
		public static Guid UserId
		{
			get
			{
				Guid gUserId;

				if (HttpContext.Current != null && HttpContext.Current.User != null)
				{
					// If the website came (via redirect) from the identity provider login screen, the HttpContext.Current.User has not been set yet (because 'FormsAuthenticationModule_Authenticate' is not yet called). 
					if (HttpContext.Current.User.Identity.IsAuthenticated && Guid.TryParse(HttpContext.Current.User.Identity.Name, out gUserId))
					{
						return gUserId;
					}
					// This is for pages which do not require (forced) authentication, e.g. server setup page.
					if (Guid.TryParse(GetSamlAttribute(@"urn:oid:0.9.2342.19200300.100.1.1"), out gUserId))
					{
						return gUserId;
					}
				}
				return Guid.Empty;
			}
		}

		public static string UserEmail
		{
			get
			{
				return GetSamlAttribute(@"urn:oid:0.9.2342.19200300.100.1.3");
			}
		}

		public static string UserFullName
		{
			get
			{
				return GetSamlAttribute(@"urn:oid:2.5.4.3");
			}
		}

		public static string UserCompany
		{
			get
			{
				return GetSamlAttribute(@"urn:oid:2.5.4.10");
			}
		}

		public static string UserDepartment
		{
			get
			{
				return GetSamlAttribute(@"urn:oid:2.5.4.11");
			}
		}

		public static string[] GetSamlAttributeArray(string sName)
		{
			try
			{
				if (Saml20Identity.IsInitialized() && Saml20Identity.Current.HasAttribute(sName))
				{
					// When there are duplicate attributes, only the first one's values are
					// returned; the rest are just logged.
					if (Saml20Identity.Current[sName].Count > 1)
					{
						Trace.WriteLine(string.Format(@"Current SAML Identity has more than one attribute ""{0}""", sName));
					}
					return Saml20Identity.Current[sName][0].AttributeValue;
				}
			}
			catch (Exception err)
			{
				Trace.WriteLine(err);
			}
			return null;
		}

		public static string GetSamlAttribute(string sName)
		{
			try
			{
				string[] sArrValue = GetSamlAttributeArray(sName);
				// An empty value array is handled like a missing attribute and gives null.
				if (sArrValue != null && sArrValue.Length > 0)
				{
					if (sArrValue.Length > 1)
					{
						Trace.WriteLine(String.Format(@"Current SAML Identity has an attribute ""{0}"" with more than one value", sName));
					}
					return sArrValue[0];
				}
			}
			catch (Exception err)
			{
				Trace.WriteLine(err);
			}
			return null;
		}

		public static Uri GetBaseUri()
		{
			try
			{
				var config = ConfigurationReader.GetConfig<SAML20FederationConfig>();
				// A missing or relative server value makes the Uri constructor throw, and this
				// method then returns null. Html.BaseUriOfRequestIsCorrect treats a null base URI
				// as a match, so no redirect happens.
				return new Uri(config.ServiceProvider.Server);
			}
			catch (Exception err)
			{
				Trace.WriteLine(err);
				return null;
			}
		}

		private static string GetServiceProviderID()
		{
			try
			{
				var config = ConfigurationReader.GetConfig<SAML20FederationConfig>();
				return config.ServiceProvider.ID;
			}
			catch (Exception err)
			{
				Trace.WriteLine(err);
				return null;
			}
		}
	}
}

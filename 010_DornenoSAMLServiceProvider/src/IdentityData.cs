using System;
using System.Collections.Generic;
using System.Data.Services.Client;
using System.Diagnostics;
using System.Text;
using System.Web;
using Dorneno.SAML.ServiceProvider.IdentityDataService;
using Dorneno.SAML.Common;
using Dorneno.DornenoDoc;
using System.Web.Security;
using System.Linq;
using System.Threading;

namespace Dorneno.SAML.ServiceProvider
{
	/// <summary>
	/// Static wrappers over the identity data service; most calls trace errors and return null or
	/// the type default instead of throwing.
	/// </summary>
	public class IdentityData
	{
		private static string m_sServiceProviderId;
		private static bool? m_bIsDevDatabase = null;

		[Obsolete(@"The ServiceProviderID is retrieved from the active configuration automatically and does not need to be specified.")]
		public static string ServiceProviderId
		{
			get
			{
				return m_sServiceProviderId;
			}
			set
			{
				m_sServiceProviderId = value;
			}
		}

		public static bool IsDevDatabase
		{
			get
			{
				// Cached after the first lookup; a failed lookup caches false for the lifetime of
				// the process.
				if (!m_bIsDevDatabase.HasValue)
				{
					m_bIsDevDatabase = GetIsDevDatabase();
				}
				return m_bIsDevDatabase.Value;
			}
		}

		public static IdentityEntities GetDataService()
		{
			try
			{
				var dataService = new IdentityEntities(Configuration.DataServiceUri)
								  {
									  IgnoreResourceNotFoundException = true,
									  IgnoreMissingProperties = true
								  };

				// Runs before every request this context sends, so each call carries the caller's
				// authentication and service provider id.
				dataService.SendingRequest += delegate(object sender, SendingRequestEventArgs e)
				{
					//-------------------------------
					// Make authentication work at database side...
					//-------------------------------
					if (HttpContext.Current == null || HttpContext.Current.Request == null)
					{
						// For background task at Identity Server
						HttpCookie faCookie = FormsAuthentication.GetAuthCookie(@"D5", false);
						// With no HTTP request, as in a background task, a forms ticket for a
						// fixed user name is issued instead of copying the browser cookie.
						e.RequestHeaders[@"DornenoIdpAuth"] = faCookie.Value;
					}
					else
					{
						// Copy authentication cookie to service request
						e.RequestHeaders[@"DornenoIdpAuth"] = DornenoGlobal.GetRequestCookie(@"DornenoIdpAuth");
					}

					//-------------------------------
					// Add Header value for SP ID
					//-------------------------------
					if (!String.IsNullOrEmpty(SamlClient.ServiceProviderID))
					{
						// The header is left out when no service provider id could be read from
						// the configuration.
						e.RequestHeaders[@"ServiceProviderId"] = SamlClient.ServiceProviderID;
					}
					
				};
				return dataService;
			}
			catch (Exception err)
			{
				Trace.WriteLine(err);
			}
			return null;
		}

		/// <summary>
		/// Generates a suitible UrlEncodedString for passing WCF objects in the Uri.
		/// </summary>
		public static string WcfUrlEncode(object obj)
		{
			if (obj == null) return null;
			String sValue;

			if (obj is Guid)
			{
				// Values use the data service URI literal forms, e.g. guid'…', true/false,
				// datetime'2020-01-02T03:04:05'.
				sValue = String.Format(@"guid'{0}'", obj);
			}
			else
				if (obj is bool)
				{
					sValue = (((bool)obj) ? @"true" : @"false");
				}
				else
					if (obj is DateTime)
					{
						sValue = String.Format(@"datetime'{0:yyyy-MM-dd\THH:mm:ss}'", obj);
					}
					else
					{
						// Single quotes are doubled before URL encoding, e.g. O'Neil becomes
						// 'O%27%27Neil'.
						sValue = String.Format(@"'{0}'", HttpUtility.UrlEncode(obj.ToString().Replace(@"'", @"''")));
					}
			return sValue;
		}

		public static Uri BuildServiceOperationUrl(string sOperationName, Dictionary<string, object> args)
		{
			try
			{
				var sbUrl = new StringBuilder();
				sbUrl.Append(DornenoGlobal.AssembleURL(Configuration.DataServiceUri.ToString(), sOperationName));
				if (args != null && args.Count > 0)
				{
					bool bIsFirst = true;
					foreach (KeyValuePair<string, object> item in args)
					{
						// The separator is written even for a null value whose pair is then
						// skipped, which can leave a bare "?" or "&".
						sbUrl.Append((bIsFirst ? @"?" : @"&"));
						bIsFirst = false;
						string sWcfValue = WcfUrlEncode(item.Value);
						if (sWcfValue != null)
						{
							sbUrl.AppendFormat(@"{0}={1}", item.Key, sWcfValue);
						}
					}
				}
				return new Uri(sbUrl.ToString());
			}
			catch (Exception err)
			{
				Trace.WriteLine(err);
			}
			return null;
		}

		public static T ExecuteServiceOperation<T>(string sOperationName, Dictionary<string, object> args)
		{
			try
			{
				Uri uOperationUri = BuildServiceOperationUrl(sOperationName, args);

				// Only the first returned item is used; an empty result, a failed call or a null
				// service all give default(T).
				var t = GetDataService().Execute<T>(uOperationUri);
				if (t != null)
				{
					foreach (T item in t)
					{
						return item;
					}
				}
			}
			catch (Exception err)
			{
				Trace.WriteLine(err);
			}
			return (default(T));
		}

		private static Uri ResolveEntitySet(string sName)
		{
			// Entity sets are addressed as IdentityEntities.<name> under the service root.
			return new Uri(Configuration.DataServiceUri + @"/IdentityEntities." + sName);
		}

		/// <summary>
		/// Returns the user with the specified userId from the dataservice.
		/// </summary>
		public static User GetUserById(Guid gId, bool bIncludeCustomerDetails = false)
		{
			DataServiceQuery<User> dscUsers = GetDataService().Users;
			if (bIncludeCustomerDetails)
			{
				dscUsers = dscUsers.Expand(@"Customer");
			}
			return dscUsers.Where(x => x.Id == gId).FirstOrDefault();
		}

		/// <summary>
		/// Returns the user with the specified sEmail from the dataservice.
		/// </summary>
		public static User GetUserByEmail(string sEmail, bool bIncludeCustomerDetails = false)
		{
			DataServiceQuery<User> dscUsers = GetDataService().Users;
			if (bIncludeCustomerDetails)
			{
				dscUsers = dscUsers.Expand(@"Customer");
			}
			// The address is lowercased before matching, so stored addresses must be lowercase to
			// be found; deleted users are excluded.
			sEmail = sEmail.ToLower();
			return dscUsers.Where(x => (x.EmailAddress == sEmail && x.DeletedOn == null)).FirstOrDefault();
		}

		/// <summary>
		/// Get all customers that are linked to this service.
		/// </summary>
		public static List<Customer> GetCustomersForApplication(string sServiceID)
		{
			var args = new Dictionary<string, object>();
			args[@"sServiceID"] = sServiceID;
			Uri uOperationUri = BuildServiceOperationUrl(@"GetCustomersForApplication", args);
			return new List<Customer>(GetDataService().Execute<Customer>(uOperationUri));
		}

		/// <summary>
		/// Gets the customer based on the subdomain.
		/// </summary>
		public static Customer GetCustomerBySubDomain(string sServiceID, string sSubdomainName)
		{
			var args = new Dictionary<string, object>();
			args[@"sServiceID"] = sServiceID;
			args[@"sSubdomainName"] = sSubdomainName;
			Uri uOperationUri = BuildServiceOperationUrl(@"GetCustomerBySubDomain", args);
			return ExecuteServiceOperation<Customer>(@"GetCustomerBySubDomain", args);
		}

		/// <summary>
		/// Check whether the passed customerid is properly licensed.
		/// </summary>
		/// <param name="gCustomerId">The customerid to retrieve the licensed assets for.</param>
		public static bool IsCustomerLicensed(Guid gCustomerId, string serviceProviderId)
		{
			var args = new Dictionary<string, object>();
			args[@"gCustomerId"] = gCustomerId;
			args[@"serviceProviderId"] = serviceProviderId;
			return ExecuteServiceOperation<bool>(@"IsCustomerLicensed", args);
		}

		/// <summary>
		/// Check whether the passed subdomain is already used by another customer.
		/// </summary>
		/// <param name="sSubdomainName">The subdomain. E.g. "test" of "http://test.example.com"</param>
		/// <param name="gCustomerId">The customerid of the customer itself, because a customer may reuse its own 'old' subdomain.</param>
		public static bool IsSubdomainTaken(string sSubdomainName, Guid? gCustomerId = null)
		{
			// A missing customer id is sent as Guid.Empty.
			var args = new Dictionary<string, object> { { @"sSubdomainName", sSubdomainName }, { @"gCustomerId", gCustomerId ?? Guid.Empty } };
			return ExecuteServiceOperation<bool>(@"IsSubdomainTaken", args);
		}

		/// <summary>
		/// Updates the specified user in the database.
		/// </summary>
		public static bool UpdateUser(User usr)
		{
			string sData = DornenoGlobal.Serialize(usr);

			var args = new Dictionary<string, object>();
			args[@"sZippedSerializedString"] = sData;

			return ExecuteServiceOperation<bool>(@"UpdateUser", args);
		}

		/// <summary>
		/// ONLY CALL THIS FUNCTION FROM A .NET CLIENT!
		/// 
		/// Changes the users password.
		/// </summary>
		/// <param name="sOldPassword">The current password of the user.</param>
		/// <param name="sNewPassword">The new password of the user.</param>
		[Obsolete(@"Use 'ChangeUserPassword' instead of 'ChangePassword'")]
		public static bool ChangePassword(string sOldPassword, string sNewPassword)
		{
			var args = new Dictionary<string, object>();
			args[@"sOldPassword"] = Encryption.RijnDaelEncrypt(sOldPassword);
			args[@"sNewPassword"] = Encryption.RijnDaelEncrypt(sNewPassword);

			return ExecuteServiceOperation<bool>(@"ChangePassword", args);
		}

		public static string ChangeUserPassword(string sUserIdOrEmail, string sOldPassword, string sNewPassword, string sLanguageCode)
		{
			// Any code that is not exactly two characters is replaced by the current UI culture's
			// two-letter language.
			if (sLanguageCode == null || sLanguageCode.Length != 2)
			{
				sLanguageCode = Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;
			}

			// Only a valid email address is passed to the strength check; a user id is replaced by
			// an empty string.
			string sEmailAddress = (DornenoGlobal.IsValidEmailAddress(sUserIdOrEmail)) ? sUserIdOrEmail : String.Empty;

			// Local checks return a localized message without calling the service; otherwise the
			// service's reply string is returned.
			if (DornenoGlobal.ContainsControlCharacters(sNewPassword))
			{
				return Resources.GetString("PasswordContainsInvalidChars", sLanguageCode);
			}

			if (!DornenoGlobal.CheckPasswordStrength(sEmailAddress, sOldPassword, sNewPassword))
			{
				return Resources.GetString("PasswordWeak", sLanguageCode);
			}

			var args = new Dictionary<string, object>();
			args[@"sUserIdOrEmail"] = sUserIdOrEmail;
			// Passwords are encrypted before they are placed in the URL query.
			args[@"sOldPassword"] = Encryption.RijnDaelEncrypt(sOldPassword);
			args[@"sNewPassword"] = Encryption.RijnDaelEncrypt(sNewPassword);
			args[@"sLanguageCode"] = sLanguageCode;

			return ExecuteServiceOperation<string>(@"ChangeUserPassword", args);
		}

		/// <summary>
		/// Gets a list of all attributes of the specified license.
		/// </summary>
		public static List<LicenseAttribute> GetValidAttributesForLicense(Guid licenseId)
		{
			var args = new Dictionary<string, object>();
			args[@"licenseId"] = licenseId;
			Uri uOperationUri = BuildServiceOperationUrl(@"GetValidAttributesForLicense", args);
			return new List<LicenseAttribute>(GetDataService().Execute<LicenseAttribute>(uOperationUri));
		}

		/// <summary>
		/// Gets the value of the specified attribute. Only attributes for the license
		/// that is applicable for this server will be returned.
		/// </summary>
		public static string GetAttributeValue(string sAttribute)
		{
			var args = new Dictionary<string, object>();
			args[@"sAttribute"] = sAttribute;
			args[@"sServiceProviderID"] = SamlClient.ServiceProviderID;
			return ExecuteServiceOperation<string>(@"GetAttributeValue", args);
		}

		/// <summary>
		/// Gets the value of the specified attribute. Only attributes for the license
		/// that is applicable to the specified service provider will be returned.
		/// </summary>
		public static string GetAttributeValue(string sAttribute, string sServiceProviderID)
		{
			var args = new Dictionary<string, object>();
			args[@"sAttribute"] = sAttribute;
			args[@"sServiceProviderID"] = sServiceProviderID;
			return ExecuteServiceOperation<string>(@"GetAttributeValue", args);
		}

		/// <summary>
		/// Gets the customer of the active license. 
		/// </summary>
		public static Guid GetCustomerID(string sLicenseName)
		{
			var args = new Dictionary<string, object>();
			args[@"sLicenseName"] = sLicenseName;
			return ExecuteServiceOperation<Guid>(@"GetCustomerID", args);
		}

		public static bool CanRead(string sEntitySet, Guid id = new Guid())
		{
			Rights eRights = GetRights(sEntitySet, id);
			// Any of Change, Add or Delete also grants read; CanChange below accepts any except
			// plain Read.
			return (eRights.HasFlag(Rights.Read) || eRights.HasFlag(Rights.Change) || eRights.HasFlag(Rights.Add) || eRights.HasFlag(Rights.Delete));
		}

		public static bool CanChange(string sEntitySet, Guid id = new Guid())
		{
			Rights eRights = GetRights(sEntitySet, id);
			return (eRights.HasFlag(Rights.Change) || eRights.HasFlag(Rights.Add) || eRights.HasFlag(Rights.Delete));
		}

		public static Rights GetRights(string sEntitySet, Guid id = new Guid())
		{
			var args = new Dictionary<string, object>();
			args[@"sEntitySet"] = sEntitySet;
			args[@"id"] = id;
			try
			{
				// A failed call yields 0 from ExecuteServiceOperation, so the result is then
				// Rights.None.
				return (Rights)ExecuteServiceOperation<int>(@"GetRights", args);
			}
			catch (Exception err)
			{
				Trace.WriteLine(err);
			}
			return Rights.None;
		}

		private static bool GetIsDevDatabase()
		{
			try
			{
				return ExecuteServiceOperation<bool>(@"IsDevDatabase", null);
			}
			catch (Exception err)
			{
				Trace.WriteLine(err);
			}
			return false;
		}
	}
}

/*
 * Authenticates a user against a directory through System.DirectoryServices, trying each domain of
 * a pipe-separated list until one bind and user search succeed. A successful IsAuthenticated
 * replaces the stored path with the found user's entry path and records that user's cn. GetGroups
 * then searches by that cn for memberOf values, so it needs a prior successful IsAuthenticated on
 * the same instance. IsMemberOfActiveDirectory separately looks up a person entry by the
 * configured user attribute, without a password. Settings come from
 * DornenoLDAPAuth.GetDornenoSetting, and failures are reported through ErrorText rather than
 * exceptions, except in GetGroups.
 */
namespace AlmeTix
{
	using System;
	using System.DirectoryServices;
	using System.Text;
	
	public class Authenticate
	{
		/// <summary>
		/// Starts as the server path from the constructor and is overwritten with the matched
		/// user's entry path after a successful IsAuthenticated, so GetGroups and any later bind on
		/// this instance are rooted at that entry.
		/// </summary>
		private string _path;
		/// <summary>
		/// First cn value of the user matched by IsAuthenticated; null until a match succeeds.
		/// </summary>
		private string _filterAttribute;

		public Authenticate(string path)
		{
			_path = path;
		}

		/// <summary>
		/// Each failing step overwrites this, so after several domains fail it describes only the
		/// last one tried.
		/// </summary>
		public string ErrorText = "";

		public virtual bool IsAuthenticated(string domain, string username, string pwd)
		{
			// idx > 0 means a pipe appears after the first character, so a value starting with '|'
			// is tried whole; "corp|lab" gives ["corp","lab"], tried in that order.
			int idx = domain.IndexOf("|");
			string [] arrDomains = null;
			if (idx > 0)
			{
				arrDomains = domain.Split(new char[] {'|'});
			}
			else
			{
				arrDomains = new string[] {domain};
			}
			
			// Stays true until a domain succeeds; the return inverts it. An empty domain list
			// therefore yields false.
			bool bFailed = true;
			foreach(string sDomain in arrDomains)
			{
				string domainAndUsername = sDomain + @"\" + username;

				if (sDomain == null || sDomain.Length == 0)
				{
					string sLDAPUserFormat = DornenoLDAPAuth.GetDornenoSetting("LDAPUserFormat");
					if (sLDAPUserFormat != null && sLDAPUserFormat.Length > 0)
					{
						domainAndUsername = string.Format(sLDAPUserFormat, username);
						System.Diagnostics.Trace.WriteLine("Formatted LDAP user: " + domainAndUsername);
					}
					else
					{
						domainAndUsername = username;
					}
				}

				// The bind type comes from GetLDAPAuthType, which falls back to FastBind when
				// LDAPAuthType is missing or not an integer.
				using (DirectoryEntry entry = new DirectoryEntry(_path, domainAndUsername, pwd, DornenoLDAPAuth.GetLDAPAuthType()))
				{
					// Doing a search on the saved entry requires
					// exactly the same authentication as the successful
					// invocation of the DirectoryEntry constructor.

					string sUserPath = DornenoLDAPAuth.GetDornenoSetting("LDAPUserPath");
					// A missing LDAPUserPath fails this domain and moves to the next, so with none
					// configured every domain fails.
					if (string.IsNullOrEmpty(sUserPath))
					{
						ErrorText = "Dorneno: LDAPUserPath not configured";
						continue;
					}

					try 
					{
						// Bind to the native AdsObject to force authentication.
						Object obj = entry.NativeObject;

						using (DirectorySearcher search = new DirectorySearcher(entry))
						{
							if (sUserPath.Length > 0)
							{
								// The name is escaped so filter metacharacters match literally:
								// attribute "sAMAccountName" and user "a*b" give
								// "(sAMAccountName=a\2ab)".
								search.Filter = "(" + sUserPath + "="+ EscapeLdapFilterValue(username) + ")";
							}
							else
							{
								search.Filter = "(" + username + ")";
							}
							search.PropertiesToLoad.Add("cn");
							SearchResult result = search.FindOne();
       
							// No match counts as a failure for this domain even though the bind
							// succeeded.
							if (null == result)
							{
								ErrorText = "Could not find user in Directory";
								continue;
							}

							// Update the new path to the user in the directory
							_path = result.Path;
							// Only the first cn value is kept; GetGroups searches by it.
							_filterAttribute = (String) result.Properties["cn"][0];
							bFailed = false;
							// The loop stops at the first domain that succeeds, so ErrorText may
							// still hold a message from an earlier failed domain.
							break;
						}
					}
					catch (DirectoryServicesCOMException e) 
					{
						ErrorText = e.ExtendedErrorMessage;
						continue;
					}
					catch (Exception e)
					{
						ErrorText = e.Message;
						continue;
					}
				}
			}
			return bFailed == false;
		}

        /// <summary>
        /// Builds a pipe-terminated list from memberOf by taking the text between the first '=' and
        /// the first ',' of each DN: "CN=Admins,OU=Groups" yields "Admins", and two groups give
        /// "Admins|Users|".
        /// </summary>
        public string GetGroups()
        {
            StringBuilder groupNames = new StringBuilder();

            using (DirectorySearcher search = new DirectorySearcher(_path))
            {
                search.Filter = $"(cn={EscapeLdapFilterValue(_filterAttribute)})";
                search.PropertiesToLoad.Add("memberOf");

                // Obtain memberOf, a multi-valued attribute containing a list of the groups the user is a member of.
                try
                {
                    SearchResult result = search.FindOne();
                    int propertyCount = result.Properties["memberOf"].Count;

                    for (int i = 0; i < propertyCount; i++)
                    {
                        var groupName = (String) result.Properties["memberOf"][i];
                        int idx = groupName.IndexOf("=", 1);
                        int idx2 = groupName.IndexOf(",", 1);

                        // A value with no '=' after its first character ends the method with null,
                        // dropping any groups already collected.
                        if (-1 == idx)
                            return null;

                        groupNames.Append(groupName.Substring(idx + 1, idx2 - idx - 1));
                        groupNames.Append("|");
                    }
                }
                catch (Exception e)
                {
                    // When no entry matches, result is null and the resulting exception is
                    // rewrapped here; only its message is kept.
                    throw new Exception("Error obtaining group names. " + e.Message);
                }
            }

            return groupNames.ToString();
        }

		public bool IsMemberOfActiveDirectory(string sUserName, string sDomain)
		{
			bool bRes = false;

            string sFilter = string.Empty;

			try
			{
                string sUserPath = DornenoLDAPAuth.GetDornenoSetting("LDAPUserPath");
                if (string.IsNullOrEmpty(sUserPath))
                {
                    ErrorText = "Dorneno: LDAPUserPath not configured";
                    return false;
                }

                using (DirectoryEntry entry = new DirectoryEntry(@"LDAP://" + sDomain, null, null, AuthenticationTypes.Secure))
                {
                    using (var search = new DirectorySearcher(entry))
                    {
                        search.SearchScope = System.DirectoryServices.SearchScope.Subtree;
                        search.ReferralChasing = ReferralChasingOption.All;

                        sFilter = string.Format("(&(ObjectClass={0})(" + sUserPath + "={1}))", "person", EscapeLdapFilterValue(sUserName));
                        search.Filter = sFilter;

                        SearchResult resultMatchingEntry = search.FindOne();
                        if (resultMatchingEntry == null)
                        {
                            bRes = false;
                        }
                        else
                        {
                            bRes = true;
                        }
                    }
                }
			}
			catch(Exception e)
			{
				// Lookup errors, such as an unreachable domain, give false, with the message in
				// ErrorText.
				ErrorText = "AlmeTix : Is not member of active directory " + e.Message;
				bRes = false;
			}
			return bRes;
		}

		/// <summary>
		/// Replaces backslash, '*', '(', ')' and NUL with a backslash and two hex digits, as LDAP
		/// filter syntax requires for values; other characters pass through, and null or empty
		/// input is returned unchanged.
		/// </summary>
		private static string EscapeLdapFilterValue(string value)
		{
			if (string.IsNullOrEmpty(value))
			{
				return value;
			}

			StringBuilder escaped = new StringBuilder(value.Length);
			foreach (char ch in value)
			{
				switch (ch)
				{
					case '\\':
						escaped.Append(@"\5c");
						break;
					case '*':
						escaped.Append(@"\2a");
						break;
					case '(':
						escaped.Append(@"\28");
						break;
					case ')':
						escaped.Append(@"\29");
						break;
					case '\0':
						escaped.Append(@"\00");
						break;
					default:
						escaped.Append(ch);
						break;
				}
			}
			return escaped.ToString();
		}
	}
}

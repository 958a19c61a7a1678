using System;
using System.Text;
using Novell.Directory.Ldap;

namespace AlmeTix
{

	internal class NovellAuthenticate : Authenticate
	{

		private string _path;
		/// <summary>
		/// Stays 0 when the path has neither prefix, e.g. a bare host name.
		/// </summary>
		private int _port;

		public NovellAuthenticate(string path) : base(path)
        {
			_path = path;

			if (_path.IndexOf("LDAP://") == 0)
			{
				_port = 389;
				_path = _path.Substring(7);
			}
			else if (_path.IndexOf("LDAPS://") == 0)
			{
				_port = 636;
				_path = _path.Substring(8);
			}
		}

        public override bool IsAuthenticated(string domain, string username, string pwd)
        {
			string domainAndUsername = username;
			string sFilter;

			string sLDAPUserFormat = DornenoLDAPAuth.GetDornenoSetting("LDAPUserFormat");
			if (sLDAPUserFormat != null && sLDAPUserFormat.Length > 0)
			{
				domainAndUsername = string.Format(sLDAPUserFormat, username);
				// With a format, the same string serves as bind name and search filter, so it must
				// read as a filter such as "(uid={0})"; the DN found by the search replaces the
				// bind name.
				sFilter = string.Format(sLDAPUserFormat, EscapeFilterValue(username));
			}
			else
			{
				// Without a format the user is searched under the LDAPUserPath attribute, as
				// Authenticate does, for example "(uid=jsmith)".
				domainAndUsername = username;
				sFilter = "(" + DornenoLDAPAuth.GetDornenoSetting("LDAPUserPath") + "=" + EscapeFilterValue(username) + ")";
			}

			try
            {
                LdapConnection lc = new LdapConnection();
                lc.SecureSocketLayer = (_port == 636);
                lc.Connect(_path, _port);
                // Empty name and password make an anonymous bind, used only for the DN search.
                lc.Bind("", "");

                LdapSearchResults lsc = lc.Search("", LdapConnection.SCOPE_SUB, sFilter, new string[] { "cn" }, false);
                
                // If nothing matches, the formatted or raw name is used unchanged as the bind
                // name.
                if (lsc.hasMore())
                {
                    LdapEntry nextEntry = lsc.next();
                    domainAndUsername = nextEntry.DN;
                }

                // This second bind checks the password; a rejected bind throws LdapException,
                // caught below.
                lc.Bind(domainAndUsername, pwd);

                lc.Disconnect();

            }
            catch (LdapException e)
            {
                ErrorText = e.LdapErrorMessage;     
                return false;
            }
            catch (Exception e)
            {
                ErrorText = e.Message;
                return false;
            }

			return true;
        }

		/// <summary>
		/// Same escaping as Authenticate.EscapeLdapFilterValue, which is private to that class.
		/// </summary>
		private static string EscapeFilterValue(string value)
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
					case '\\': escaped.Append(@"\5c"); break;
					case '*': escaped.Append(@"\2a"); break;
					case '(': escaped.Append(@"\28"); break;
					case ')': escaped.Append(@"\29"); break;
					case '\0': escaped.Append(@"\00"); break;
					default: escaped.Append(ch); break;
				}
			}
			return escaped.ToString();
		}
    }
}

/*
 * Checks sign-ins against a fixed user table taken from the provider's configuration. Initialize
 * parses the users attribute into a dictionary that maps each name, compared without regard to
 * case, to its password. After that, ValidateUser and GetUser only read the dictionary. Apart from
 * the settable ApplicationName, the remaining members either return fixed values or throw
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Web.Security;

namespace Dorneno.Site
{
	/// <summary>
	/// The host's membership provider, the plainest the guard needs: the users and passwords of its
	/// web.config attribute users="name:password;…", all approved. Only look-up and validation.
	/// </summary>
	public class SiteMembershipProvider : MembershipProvider
	{
		/// <summary>
		/// Filled only in Initialize. Because of OrdinalIgnoreCase, "Ann" and "ann" are one key, so
		/// a later entry for the same name overwrites the earlier one.
		/// </summary>
		private readonly Dictionary<string, string> m_dictUsers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		public override void Initialize(string name, NameValueCollection config)
		{
			// For users="ann:pw1; bob:pw2;", the split gives "ann:pw1" and " bob:pw2", and the
			// empty piece after the last semicolon is dropped. A missing attribute gives an empty
			// table, so every sign-in fails.
			foreach (string sUser in (config["users"] ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				// The entry is cut at its first colon, so "ann:a:b" keeps the password "a:b". An
				// entry with no colon, or one that starts with a colon, is skipped because i > 0
				// fails.
				int i = sUser.IndexOf(':');
				// Only the name is trimmed: " bob:pw2" gives the name "bob" and the password
				// "pw2". Spaces around a password stay part of it.
				if (i > 0)
					m_dictUsers[sUser.Substring(0, i).Trim()] = sUser.Substring(i + 1);
			}
			config.Remove("users");
			// ProviderBase.Initialize sets the provider's Name, which GetUser copies into every
			// MembershipUser it builds.
			base.Initialize(name, config);
		}

		public override bool ValidateUser(string username, string password)
		{
			string sPassword;
			// A null name is refused before the lookup, because Dictionary throws on a null key.
			// The name matches without regard to case, but the password must match exactly: with
			// ann:pw1, ("ANN", "pw1") is true and ("ann", "PW1") is false.
			return username != null && m_dictUsers.TryGetValue(username, out sPassword) && sPassword == password;
		}

		public override MembershipUser GetUser(string username, bool userIsOnline)
		{
			// Null and unknown names both give null, not an exception.
			if (username == null || !m_dictUsers.ContainsKey(username))
				return null;
			DateTime dt = DateTime.Now;
			// A new user is built on every call. The name as the caller wrote it serves as both
			// user name and provider key. Email, password question and comment are null, the user
			// is approved and not locked out, and every date is the current time except the last
			// lockout date, which is DateTime.MinValue.
			return new MembershipUser(Name, username, username, null, null, null, true, false, dt, dt, dt, dt, DateTime.MinValue);
		}

		/// <summary>
		/// Only a string key can find a user, matching the name used as the key above. A key of any
		/// other type becomes null through the as cast, so the call returns null.
		/// </summary>
		public override MembershipUser GetUser(object providerUserKey, bool userIsOnline) { return GetUser(providerUserKey as string, userIsOnline); }

		#region Not kept by this provider
		public override string ApplicationName { get; set; }
		public override bool EnablePasswordReset => false;
		public override bool EnablePasswordRetrieval => false;
		public override int MaxInvalidPasswordAttempts => 0;
		public override int MinRequiredNonAlphanumericCharacters => 0;
		public override int MinRequiredPasswordLength => 0;
		public override int PasswordAttemptWindow => 0;
		public override MembershipPasswordFormat PasswordFormat => MembershipPasswordFormat.Clear;
		public override string PasswordStrengthRegularExpression => "";
		public override bool RequiresQuestionAndAnswer => false;
		public override bool RequiresUniqueEmail => false;
		/// <summary>
		/// The table can be changed only through the configuration read in Initialize, so every
		/// call that would change or search users throws.
		/// </summary>
		public override bool ChangePassword(string username, string oldPassword, string newPassword) { throw new NotSupportedException(); }
		public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) { throw new NotSupportedException(); }
		public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status) { throw new NotSupportedException(); }
		public override bool DeleteUser(string username, bool deleteAllRelatedData) { throw new NotSupportedException(); }
		public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
		public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
		public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
		public override int GetNumberOfUsersOnline() { throw new NotSupportedException(); }
		public override string GetPassword(string username, string answer) { throw new NotSupportedException(); }
		public override string GetUserNameByEmail(string email) { throw new NotSupportedException(); }
		public override string ResetPassword(string username, string answer) { throw new NotSupportedException(); }
		public override bool UnlockUser(string userName) { throw new NotSupportedException(); }
		public override void UpdateUser(MembershipUser user) { throw new NotSupportedException(); }
		#endregion
	}
}

using MimeKit;

namespace Dorneno.DornenoNetwork
{
	/// <summary>
	/// Checks of e-mail addresses.
	/// </summary>
	public static class Email
	{
		/// <summary>
		/// True for one bare address local@domain (no display name), as MimeKit reads it.
		/// </summary>
		public static bool ValidEmailAddress(string sAddress)
		{
			string s = (sAddress ?? "").Trim();
			MailboxAddress mb;
			if (s.Length == 0 || s.IndexOfAny(new char[] { ' ', '<', '>', ';', ',' }) >= 0 || !MailboxAddress.TryParse(s, out mb))
				return false;
			int iAt = mb.Address.IndexOf('@');
			return iAt > 0 && iAt < mb.Address.Length - 1 && string.Compare(mb.Address, s, true) == 0;
		}
	}
}

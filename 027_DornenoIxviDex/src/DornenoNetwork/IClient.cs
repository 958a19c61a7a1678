namespace Dorneno.DornenoNetwork
{
	/// <summary>
	/// A connection to a mailbox on a mail server, read folder by folder.
	/// </summary>
	public interface IClient
	{
		/// <summary>
		/// The folders of the mailbox (INBOX first); null when the server can't be reached or the
		/// login is refused.
		/// </summary>
		string[] GetFolders();

		/// <summary>
		/// Opens the folder and lines up its messages after lastUid (FetchNextMessage hands them
		/// out). Returns the highest UID seen (lastUid when there is none), -1 on failure.
		/// </summary>
		/// <param name="iMaxAgeDays">only messages of at most this many days; 0: all</param>
		int FetchMessages(string sFolder, int iLastUid, int iMaxAgeDays);

		/// <summary>
		/// The next lined-up message; null when there is none. A message that can't be read comes
		/// back with IsValid false.
		/// </summary>
		Message FetchNextMessage();

		/// <summary>
		/// Deletes the messages with these UIDs from the open folder (and expunges them).
		/// </summary>
		void DeleteMessages(int[] aUids);

		void EndConnection();
	}
}

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The App's mail side (027's mail service).
	/// </summary>
	public partial class App
	{
		private Email.EmailManager m_Email = null;

		/// <summary>
		/// The mailboxes, e-mail books and address lookups of this database.
		/// </summary>
		public Email.EmailManager Email
		{
			get { return m_Email ?? (m_Email = new Email.EmailManager(this)); }
		}
	}
}

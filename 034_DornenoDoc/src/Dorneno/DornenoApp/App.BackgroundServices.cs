namespace Dorneno.DornenoApp
{
	public partial class App
	{
		private bool m_bIsAdminApp = false;

		/// <summary>
		/// The App acts for the admin screens (set false by programs that act for a user).
		/// </summary>
		public bool IsAdminApp
		{
			get { return m_bIsAdminApp; }
			set { m_bIsAdminApp = value; }
		}
	}
}

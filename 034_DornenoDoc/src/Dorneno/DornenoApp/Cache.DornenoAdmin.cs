using System.Collections;

namespace Dorneno.DornenoApp
{
	public partial class Cache
	{
		private readonly Hashtable m_htInMemory = Hashtable.Synchronized(new Hashtable());

		/// <summary>
		/// Values kept in memory for the life of the App (024 keeps the current admin node type).
		/// </summary>
		public Hashtable InMemoryCache
		{
			get { return m_htInMemory; }
		}
	}
}

using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The item queries and the daily quota of the App.
	/// </summary>
	public partial class App
	{
		private Item m_Item = null;
		private DornenoDailyUsage m_DailyUsage = null;

		public Item Item
		{
			get
			{
				if (m_Item == null)
					m_Item = new Item(this);
				return m_Item;
			}
		}

		public DornenoDailyUsage DailyUsage
		{
			get
			{
				if (m_DailyUsage == null)
					m_DailyUsage = new DornenoDailyUsage(this);
				return m_DailyUsage;
			}
		}
	}
}

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The App's caches. Each caller's part adds the caches it uses (partial class).
	/// </summary>
	public partial class Cache
	{
		private App m_App;

		internal Cache(App app)
		{
			m_App = app;
		}
	}
}

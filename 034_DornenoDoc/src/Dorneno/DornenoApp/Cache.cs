namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The App's caches. The callers' issues add the caches they use (partial class).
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

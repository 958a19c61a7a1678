namespace Dorneno.DornenoApp
{
	public partial class Cache
	{
		/// <summary>
		/// The process's cache of objects with an expiry (System.Web's cache, which also works
		/// outside a web site).
		/// </summary>
		public System.Web.Caching.Cache ExpiringCache
		{
			get { return System.Web.HttpRuntime.Cache; }
		}
	}
}

using System;
using System.Web;
using Dorneno.DornenoApp;

namespace Dorneno.Site
{
	/// <summary>
	/// The App of a request: the test database of the ini (environment DORNENO_ADMIN_INI, else
	/// bin/DornenoAdmin.ini), its user the signed-in user.
	/// </summary>
	public static class SiteApp
	{
		public static App Open(HttpContext context)
		{
			string sIni = Environment.GetEnvironmentVariable("DORNENO_ADMIN_INI");
			if (string.IsNullOrEmpty(sIni))
				sIni = context.Server.MapPath("~/bin/DornenoAdmin.ini");
			App app = new App(sIni);
			if (context.User != null && context.User.Identity.IsAuthenticated)
				app.User.LoadUserData(context.User.Identity.Name);
			return app;
		}
	}
}

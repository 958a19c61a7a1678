using System;
using System.Web.UI;
using Dorneno.DornenoAdmin;
using Dorneno.DornenoApp;

namespace Dorneno.Site
{
	/// <summary>
	/// An admin page of the product, as far as the guard is concerned: Page_Load asks 024 whether
	/// the signed-in user may open it; if so the page says so, else the guard has set 403/404/500.
	/// </summary>
	public class AdminPage : Page
	{
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			App app = SiteApp.Open(Context);
			if (!DornenoCheckAdminLevelAccess.CheckAccessibleByAdminLevel(app, "Page_Load"))
				return;
			Response.ContentType = "text/plain";
			Response.Write("allowed: " + Request.RawUrl + " for " + app.User.UserName + " (admin level " + app.User.AdminLevel + ")\n");
		}
	}
}

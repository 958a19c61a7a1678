using System;
using System.Web.UI;
using InSite.Web;

// 029: the page types of this assembly that PrecompiledPage.axd may serve (the plain
// wapllibrary/waplpath form too)
[assembly: PrecompiledPage("Dorneno.Site.Library.ReportPage", AllowUnencryptedAccess = true)]
// the embedded script that WebResourceFromPath.axd?file=scripts/site.js redirects to
[assembly: WebResource("scripts.site.js", "text/javascript")]

namespace Dorneno.Site.Library
{
	/// <summary>
	/// A page class compiled into a library, to be served through PrecompiledPage.axd.
	/// </summary>
	public class ReportPage : Page
	{
		protected override void Render(HtmlTextWriter writer)
		{
			Response.ContentType = "text/plain";
			writer.Write("ReportPage from library " + GetType().Assembly.GetName().Name + "\n");
		}
	}

	/// <summary>
	/// A page whose master page is a class (029's PrecompiledPage, master ReportMaster).
	/// </summary>
	public class MasterDemoPage : InSite.Web.UI.PrecompiledPage
	{
		public MasterDemoPage()
		{
			PrecompiledMasterType = typeof(ReportMaster);
		}
	}

	/// <summary>
	/// A master page given as a class.
	/// </summary>
	public class ReportMaster : InSite.Web.UI.PrecompiledMasterPage
	{
	}
}

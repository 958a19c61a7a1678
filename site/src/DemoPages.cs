using System;
using System.Web.UI;
using Dorneno.SAML.ServiceProvider;
using Dorneno.Site.Library;
using InSite.Web.UI;
using InSite.Web.UI.WebControls.WebParts;

namespace Dorneno.Site
{
	/// <summary>
	/// Precompiled.aspx: the URLs that 029 builds for a library page, a missing one and an
	/// embedded script.
	/// </summary>
	public class PrecompiledUrlsPage : Page
	{
		protected override void Render(HtmlTextWriter writer)
		{
			Response.ContentType = "text/plain";
			writer.Write("GetPrecompiledPageUrl: " + PrecompiledPageManager.GetPrecompiledPageUrl(this, typeof(ReportPage), typeof(ReportPage).FullName) + "\n");
			writer.Write("GetPrecompiledPageUrl (missing page): " + PrecompiledPageManager.GetPrecompiledPageUrl(this, typeof(ReportPage), "Dorneno.Site.Library.NoSuchPage", "NotFound.aspx") + "\n");
			try
			{
				PrecompiledPageManager.GetPrecompiledPageUrl(this, typeof(ReportPage), "Dorneno.Site.Library.NoSuchPage");
			}
			catch (PrecompiledPageNotFoundException exc)
			{
				writer.Write("PrecompiledPageNotFoundException: " + exc.Message + "\n");
			}
			writer.Write("WebResourceFromPath.GetUrl: " + WebResourceFromPath.GetUrl(typeof(ReportPage), "scripts/site.js") + "\n");
		}
	}

	/// <summary>
	/// Personalization.aspx: creating 029's personalization provider, whose framework base type
	/// Mono's System.Web lacks.
	/// </summary>
	public class PersonalizationPage : Page
	{
		protected override void Render(HtmlTextWriter writer)
		{
			Response.ContentType = "text/plain";
			try
			{
				writer.Write("created: " + CreateProvider() + "\n");
			}
			catch (Exception exc)
			{
				writer.Write(exc.GetType().FullName + ": " + exc.Message + "\n");
			}
		}

		// a method of its own: the type is loaded when this is compiled, inside the try above
		private static string CreateProvider()
		{
			return new SqlPersonalizationProvider().GetType().FullName;
		}
	}

	/// <summary>
	/// Scripts.aspx: 010's Html helpers — no-cache headers and the newest minified script.
	/// </summary>
	public class ScriptsPage : Page
	{
		protected override void Render(HtmlTextWriter writer)
		{
			Html.WriteNoCacheHeader();
			Response.ContentType = "text/plain";
			writer.Write("ResolveScriptPath(~/scripts/app, .js): " + Html.ResolveScriptPath("~/scripts/app", ".js") + "\n");
		}
	}

	/// <summary>
	/// Session.aspx: a page with session state, which 009's DornenoSessionStateProvider keeps.
	/// </summary>
	public class SessionPage : Page
	{
		protected override void Render(HtmlTextWriter writer)
		{
			Response.ContentType = "text/plain";
			Session["visits"] = (Session["visits"] as int? ?? 0) + 1;
			writer.Write("session " + Session.SessionID + " visits " + Session["visits"] + "\n");
		}
	}
}

using System;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Web.Security;

namespace Dorneno.Site
{
	/// <summary>
	/// The host's sign-in (IIS does it in the product): HTTP Basic credentials that the membership
	/// provider validates make the request's user; otherwise the request stays anonymous.
	/// </summary>
	public class BasicAuthModule : IHttpModule
	{
		public void Init(HttpApplication app)
		{
			app.AuthenticateRequest += (sender, e) =>
			{
				HttpContext context = ((HttpApplication)sender).Context;
				string sHeader = context.Request.Headers["Authorization"];
				if (sHeader == null || !sHeader.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase))
					return;
				string sPair;
				try { sPair = Encoding.UTF8.GetString(Convert.FromBase64String(sHeader.Substring(6).Trim())); }
				catch (FormatException) { return; }
				int i = sPair.IndexOf(':');
				if (i > 0 && Membership.ValidateUser(sPair.Substring(0, i), sPair.Substring(i + 1)))
					context.User = new GenericPrincipal(new GenericIdentity(sPair.Substring(0, i), "Basic"), new string[0]);
			};
		}

		public void Dispose()
		{
		}
	}
}

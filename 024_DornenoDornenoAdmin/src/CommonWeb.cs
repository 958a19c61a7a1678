using System;
using System.Web;

namespace Dorneno.DornenoAdmin
{
	/// <summary>
	/// Names of the page or service of the current request, in lower case.
	/// </summary>
	public static class CommonWeb
	{
		/// <summary>
		/// File name of the requested page ("users.aspx"); "" outside a request.
		/// </summary>
		public static string WebPageName
		{
			get { return CurrentRequestName(); }
		}

		/// <summary>
		/// File name of the requested service ("userformservice.asmx"), also for the form
		/// Service.asmx/Method; "" outside a request.
		/// </summary>
		public static string WebServiceName
		{
			get { return CurrentRequestName(); }
		}

		/// <summary>
		/// The lower-case file name of a URL or path: the last segment before any query,
		/// e.g. "/admin/Workflow.aspx?WFTYPE=X" gives "workflow.aspx"; "" for null.
		/// </summary>
		public static string GetWebPageName(string sUrl)
		{
			if (string.IsNullOrEmpty(sUrl))
				return string.Empty;
			int iQuery = sUrl.IndexOf('?');
			if (iQuery >= 0)
				sUrl = sUrl.Substring(0, iQuery);
			return sUrl.Substring(sUrl.LastIndexOf('/') + 1).ToLowerInvariant();
		}

		private static string CurrentRequestName()
		{
			HttpContext context = HttpContext.Current;
			if (context == null)
				return string.Empty;
			// FilePath leaves out the path info of "Service.asmx/Method"
			return GetWebPageName(context.Request.FilePath);
		}
	}
}

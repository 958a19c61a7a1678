using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Dorneno.FileComparers;
using Dorneno.SAML.Common;

namespace Dorneno.SAML.ServiceProvider
{
	/// <summary>
	/// Static helpers for Web Forms pages; every member reads HttpContext.Current, so they only
	/// work while a request is being handled.
	/// </summary>
	public class Html
	{
		/// <summary>
		/// When using client-side validation, and __doPostBack gets called, __EVENTTARGET will not get set. However,
		/// when using server-side validation and causing a postback in the same situation, __EVENTTARGET will get set
		/// to the control with autopostback from the current page.
		/// 
		/// This seems to happen only on webforms, not on mvc. Using server-side validation gives us more control, making
		/// this method irrelevant and allowing us to move back towards mvc instead of webforms for our new applications...
		/// 
		/// Possibly this problem is caused by having too many controls with the same id.
		/// </summary>
		/// <see cref="http://stackoverflow.com/questions/1741229/validation-triggers-unwanted-postback-event"/>
		public static string GetPostBackControlId()
		{
			// Returns the raw __EVENTTARGET value, or null when the request has none; the event
			// argument is read but not returned.
			var postBackControlId = HttpContext.Current.Request.Params[@"__EVENTTARGET"];
			var postBackControlArguments = HttpContext.Current.Request.Params[@"__EVENTARGUMENT"];
			if (postBackControlId != null)
			{
				return postBackControlId;
			}
			return null;
		}

		/// <summary>
		/// Disables every WebControl in the tree below c, depth first; other Control types are
		/// passed over but their children are still visited.
		/// </summary>
		public static void DisableControls(Control c)
		{
			if (c == null)
			{
				return;
			}
			if (c is WebControl)
			{
				((WebControl)c).Enabled = false;
			}
			foreach (Control childControl in c.Controls)
			{
				DisableControls(childControl);
			}
		}

		public static Control GetPostBackControl(Page page)
		{
			Control control = null;

			// first we will check the "__EVENTTARGET" because if post back made by the controls
			// which used "_doPostBack" function also available in Request.Form collection.
			string controlName = page.Request.Params.Get("__EVENTTARGET");
			// An empty __EVENTTARGET is treated like a missing one, so button posts fall through
			// to the form scan.
			if (controlName != null && controlName != string.Empty)
			{
				control = page.FindControl(controlName);
			}
			// if __EVENTTARGET is null, the control is a button type and we need to
			// iterate over the form collection to find it
			else
			{
				string controlId;
				Control ctrl;

				// ReSharper disable once ForCanBeConvertedToForeach
				for (var i = page.Request.Form.Count - 1; i >= 0; i--)
				{
					controlId = page.Request.Form.AllKeys[i];
					if (controlId == null)
						continue;
					ctrl = page.FindControl(controlId);
					if (ctrl is System.Web.UI.WebControls.Button)
					{
						control = ctrl;
						break;
					}
					// An image button posts its click as "name.x" and "name.y"; stripping ".x"
					// gives the control id, e.g. "btnGo.x" becomes "btnGo".
					if (!controlId.EndsWith(@".x"))
						continue;
					ctrl = page.FindControl(controlId.Substring(0, controlId.LastIndexOf(@".x")));
					if (ctrl is System.Web.UI.WebControls.ImageButton)
					{
						control = ctrl;
						break;
					}
				}
			}
			return control;
		}

		/// <summary>
		/// Outputs HTTP headers to inform browsers not to cache the current page.
		/// </summary>
		public static void WriteNoCacheHeader()
		{
			try
			{
				// A fixed date in the past makes the page count as already expired to any cache.
				System.Web.HttpContext.Current.Response.ExpiresAbsolute = new DateTime(1997, 7, 26);
				System.Web.HttpContext.Current.Response.AppendHeader(@"Last-Modified", DateTime.UtcNow.ToString(@"r", CultureInfo.InvariantCulture));
				if (!System.Web.HttpContext.Current.Request.IsSecureConnection)
				{
					System.Web.HttpContext.Current.Response.AppendHeader(@"Pragma", @"no-cache");
				}
				System.Web.HttpContext.Current.Response.AppendHeader(@"Cache-Control", @"private");
				System.Web.HttpContext.Current.Response.AppendHeader(@"Cache-Control", System.Web.HttpContext.Current.Request.IsSecureConnection ? @"must-revalidate,max-age=0" : @"no-store,no-cache,must-revalidate,max-age=0");
			}
			catch (Exception err)
			{
				// Header failures, e.g. after the response headers were sent, are only traced so
				// page rendering carries on.
				Trace.WriteLine(err);
			}
		}

		/// <summary>
		/// Returns true or false depending on whether the request is available on the BaseUri of the Saml20Client
		/// in partner preview mode.
		/// 
		/// This makes sure that the correct cookies and sessions will be available throughout the application.
		/// </summary>
		public static bool BaseUriOfRequestIsCorrect(out Uri uriSamlClientBaseUri)
		{
			// Only scheme and host are compared; port and path are ignored. With no configured
			// base URI every request counts as correct.
			uriSamlClientBaseUri = SamlClient.GetBaseUri();

			return (uriSamlClientBaseUri == null
					|| (string.Compare(HttpContext.Current.Request.Url.Scheme, uriSamlClientBaseUri.Scheme, true) == 0
						&& string.Compare(HttpContext.Current.Request.Url.Host, uriSamlClientBaseUri.Host, true) == 0));
		}

		/// <summary>
		/// If the request does not comply with the correct BaseUri, the request is redirected to the BaseUri.
		/// </summary>
		public static void EnsureCorrectUrl()
		{
			Uri uriSamlClientBaseUri;
			if (!BaseUriOfRequestIsCorrect(out uriSamlClientBaseUri))
			{
				var url = new Uri(uriSamlClientBaseUri, HttpContext.Current.Request.Url.PathAndQuery).ToString();
				// A permanent redirect ends the current response, so code after this call does not
				// run on that request.
				HttpContext.Current.Response.RedirectPermanent(url);
			}
		}

		/// <summary>
		/// Writes an html link (e.g. a common.css, or a favicon) to the header of the page.
		/// Use only one parameter for most link tags.
		/// </summary>
		public static void AddLink(Page page, string sRel, string sType, string sSizes, string sHRef, string sMedia)
		{
			// Pages without a runat="server" head are skipped silently; only non-null attributes
			// are written.
			if (page.Header != null)
			{
				var link = new HtmlLink();
				link.Href = sHRef;
				if (sRel != null)
				{
					link.Attributes["rel"] = sRel;
				}
				if (sType != null)
				{
					link.Attributes["type"] = sType;
				}
				if (sSizes != null)
				{
					link.Attributes["sizes"] = sSizes;
				}
				if (sMedia != null)
				{
					link.Attributes["media"] = sMedia;
				}
				page.Header.Controls.Add(link);
			}
		}

		/// <summary>
		/// Writes a script tag with a "src" attribute to the header, pointing to the specified javascript file.
		/// </summary>
		public static void AddScriptHeader(Page page, string sJsUrl)
		{
			// Nothing is added when the page has no server head or the URL is null or empty.
			if (page.Header != null && !String.IsNullOrEmpty(sJsUrl))
			{
				var scriptControl = new HtmlGenericControl(@"script");
				scriptControl.Attributes[@"type"] = @"text/javascript";
				scriptControl.Attributes[@"src"] = sJsUrl;
				page.Header.Controls.Add(scriptControl);
			}
		}

		/// <summary>
		/// Looks for versions of the script with the highest version number, and returns the absolute path to the
		/// the highest version number file.
		/// 
		/// Files in the folder must be in the format "scriptName.version.extension" to be found.
		/// If the full path is specified, no script versions are searched. Just returns the path.
		/// </summary>
		public static string ResolveScriptPath(string sScriptBasePath, string sExtension)
		{
			try
			{
                string sScriptMappedPath = HttpContext.Current.Server.MapPath(sScriptBasePath);

                // A base path that already ends with the extension is a full file path and is
                // returned as is, without a version search.
                if (!sScriptMappedPath.EndsWith(sExtension))
                {
                    string sMappedPath = Path.GetDirectoryName(sScriptMappedPath);
                    string sFileNamePart = Path.GetFileName(sScriptMappedPath);
                    // Candidates are files whose names start with the base name, e.g. "app" finds
                    // "app.2.1.js" and "app.10.js".
                    var arrMatchingFiles = Directory.GetFiles(sMappedPath, sFileNamePart + "*.*");
                    var compareVersionNumberPart = new SortFilesByVersionNumberPart(Path.Combine(sMappedPath, sFileNamePart), sExtension);
					Array.Sort(arrMatchingFiles, compareVersionNumberPart);
					int nIndexOfRequiredFile = compareVersionNumberPart.HighestVersionIndex(arrMatchingFiles, true);
					int nIndexOfRequiredFile2 = compareVersionNumberPart.HighestVersionIndex(arrMatchingFiles, false);
					string sMatchingFile = null;

					// The version index with flag true is preferred; the false variant is the
					// fallback, and -1 from both means no match.
					if (nIndexOfRequiredFile == -1)
					{
						nIndexOfRequiredFile = nIndexOfRequiredFile2;
					}
					if (nIndexOfRequiredFile != -1)
					{
						sMatchingFile = arrMatchingFiles[nIndexOfRequiredFile];
					}

					if (sMatchingFile != null)
					{
						// Absolute system path [scheme] [user:pass@] [subdomain.] domain.tld [:port]>{directories/}{filename} / ?{params} . html # anchor 
						string sRelativeUrl = sScriptBasePath.Substring(0, (sScriptBasePath.LastIndexOf('/') + 1)) + Path.GetFileName(sMatchingFile);
						return VirtualPathUtility.ToAbsolute(sRelativeUrl);
					}
					else
					{
						// Combined Script is not found!
						return null;
					}
				}
				else
				{
					return VirtualPathUtility.ToAbsolute(sScriptBasePath);
				}
			}
			catch (Exception err)
			{
				// Any failure, such as a missing folder, is traced and gives null, the same result
				// as no matching file.
				Trace.Write(err);
			}
			return null;
		}
	}
}

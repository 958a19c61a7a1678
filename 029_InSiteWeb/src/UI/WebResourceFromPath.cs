/*
 * Redirects to the framework's web resource URL for a type and a resource file path, with slashes
 * turned into dots; GetUrl builds the query string that this page reads.
 */
using System;
using System.Web;
using System.Web.UI;

namespace InSite.Web.UI
{
    public class WebResourceFromPath : Page
    {
        protected override void OnLoad(EventArgs e)
        {
            string filePath = Request.QueryString["file"];
            System.Type type = System.Type.GetType(HttpUtility.UrlDecode(Request.QueryString["type"]));

            if (!string.IsNullOrEmpty(filePath) && type != null)
            {
                // "img/logo.png" becomes "img.logo.png"; with no file or an unresolved type, no
                // redirect happens and the page loads normally.
                filePath = filePath.Replace('/', '.');
                Response.Redirect(ClientScript.GetWebResourceUrl(type, filePath));
            }

            base.OnLoad(e);
        }

        public static string GetUrl(System.Type type, string file)
        {
            return string.Format("WebResourceFromPath.axd?type={0}&file={1}",
                HttpUtility.UrlEncode(type.AssemblyQualifiedName), file);
        }
    }
}

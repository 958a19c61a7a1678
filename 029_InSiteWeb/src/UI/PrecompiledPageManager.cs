using System;
using System.Web.UI;
using System.Web.UI.WebControls;

namespace InSite.Web.UI
{
    public class PrecompiledPageManager
    {
        /// <summary>
        /// Gets a precompiled page url from the specified assembly.  This method is typically used
        /// in between the Page_Prerender and the Page_Unload.
        /// </summary>
        /// <exception cref="PrecompiledPageNotFoundException" />
        /// <param name="owner">The page owner of the Page_Prerender method.</param>
        /// <param name="type">The type of a sample page from the source assembly.</param>
        /// <param name="pageClassName">The class name of the precompiled page to retrieve the url to.</param>
        /// <returns>A url using PrecompiledPage.axd.</returns>
        /// <example>
        /// <code>
        ///		protected void Page_PreRender(object sender, EventArgs e)
        ///		{
        ///			this.ReportButton.OnClientClick = String.Format("RTEReportWindow.PopupCenter('{0}', '{1}', '600', '400');",
        ///				PrecompiledPageManager.GetPrecompiledPageUrl(this, typeof(SamplePage), "PrecompiledSamplePage"),
        ///				"Report");
        ///		}
        /// </code>
        /// </example>
        public static string GetPrecompiledPageUrl(Page owner, System.Type type, string pageClassName)
        {
            // CreateInstance actually builds an instance just to test that the class exists, and
            // returns null when the name is not found in the assembly.
            if (type.Assembly.CreateInstance(pageClassName) == null)
                throw new PrecompiledPageNotFoundException(type.Assembly.FullName, pageClassName);

            // Reuses the framework's resource URL format, so the encrypted query value can be
            // decoded by PrecompiledPageFactory, and only switches the handler path.
            return owner.ClientScript.GetWebResourceUrl(type, pageClassName).Replace("WebResource.axd", "PrecompiledPage.axd");
        }

        /// <summary>
        /// Gets a precompiled page url from the specified assembly if found
        /// else returns the notFoundUrl.
        /// This method is typically used
        /// in between the Page_Prerender and the Page_Unload.
        /// </summary>
        /// <param name="owner">The page owner of the Page_Prerender method.</param>
        /// <param name="type">The type of a sample page from the source assembly.</param>
        /// <param name="pageClassName">The class name of the precompiled page to retrieve the url to.</param>
        /// <param name="notFoundUrl">The url to use if the page is not found.</param>
        /// <returns>A url using PrecompiledPage.axd or notFoundUrl</returns>
        /// <example>
        /// <code>
        ///		protected void Page_PreRender(object sender, EventArgs e)
        ///		{
        ///			this.ReportButton.OnClientClick = String.Format("RTEReportWindow.PopupCenter('{0}', '{1}', '600', '400');",
        ///				PrecompiledPageManager.GetPrecompiledPageUrl(this, typeof(SamplePage), "PrecompiledSamplePage"),
        ///				"Report");
        ///		}
        /// </code>
        /// </example>
        public static string GetPrecompiledPageUrl(Page owner, System.Type type, string pageClassName, string notFoundUrl)
        {
            // Same check as the overload above, but a missing page returns notFoundUrl instead of
            // throwing.
            if (type.Assembly.CreateInstance(pageClassName) == null)
                return notFoundUrl;

            return owner.ClientScript.GetWebResourceUrl(type, pageClassName).Replace("WebResource.axd", "PrecompiledPage.axd");
        }
    }
}

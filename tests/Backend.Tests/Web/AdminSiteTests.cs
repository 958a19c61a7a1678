/*
 * Tests the admin web site's page guard over HTTP, and calls the guard's helpers directly. Get
 * sends a GET through one shared client that does not follow redirects, so a redirect's status and
 * Location can be checked. When a user is given, Get adds Basic credentials that use the user name
 * as both name and password. The static constructor gives the admin user the FULL admin level
 * before any test here runs. The remaining tests call the menu lookup, list-type and resource-URL
 * helpers outside any request.
 */
using System;
using System.Collections.Specialized;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text;
using System.Xml;
using Dorneno.DornenoAdmin;
using Dorneno.DornenoApp;
using InSite.Web.UI;
using Xunit;

namespace Backend.Tests.Web
{
    // The site of site/ on 127.0.0.1:DORNENO_SITE_PORT (default 5044), started by .ci/services/xsp4.sh.
    public class AdminSiteTests
    {
        private static readonly HttpClient m_Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            BaseAddress = new Uri("http://127.0.0.1:" + (Environment.GetEnvironmentVariable("DORNENO_SITE_PORT") ?? "5044") + "/")
        };

        /// <summary>
        /// INSERT IGNORE skips the row when one with the same key already exists, so this setup
        /// also succeeds on a database that was prepared earlier.
        /// </summary>
        static AdminSiteTests()
        {
            // the site's user admin is an administrator (as xsp4.sh sets up)
            new App(App.GetDornenoAdminIniPath()).DataConn.SqlExec("INSERT IGNORE INTO USER_VAR (USER_KEY, SESSION_VARIABLE, SESSION_VALUE) VALUES ('admin', 'ADMINLEVEL', 'FULL')");
        }

        private static HttpResponseMessage Get(string sUrl, string sUser)
        {
            var req = new HttpRequestMessage(HttpMethod.Get, sUrl);
            if (sUser != null)
                req.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(sUser + ":" + sUser)));
            // This blocks on the asynchronous send, and .Result rethrows any failure wrapped in an
            // AggregateException.
            return m_Http.SendAsync(req).Result;
        }

        [Fact] // J44
        public void AdminMayOpenAnAlwaysPermittedPageButNotALicensedOne()
        {
            var ok = Get("NoAccess.aspx", "admin");
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            // The page's own output starts with the path and user it allowed, which shows the
            // guard passed the request through as admin.
            Assert.StartsWith("allowed: /NoAccess.aspx for admin", ok.Content.ReadAsStringAsync().Result);
            // The same admin is refused Users.aspx, a page the licence does not permit.
            Assert.Equal(HttpStatusCode.Forbidden, Get("Users.aspx", "admin").StatusCode);
        }

        [Fact] // J45
        public void WebResourceFromPathRedirectsToTheEmbeddedScript()
        {
            var resp = Get("WebResourceFromPath.axd?type=Dorneno.Site.Library.ReportPage%2C+DornenoAdminSite&file=scripts/site.js", null);
            Assert.Equal(HttpStatusCode.Found, resp.StatusCode);
            // The leading slash is trimmed so the Location is resolved relative to the client's
            // BaseAddress.
            var script = Get(resp.Headers.Location.OriginalString.TrimStart('/'), null);
            Assert.Contains("window.dornenoSite", script.Content.ReadAsStringAsync().Result);
            // A page that renders its precompiled-page URL must point it at the
            // PrecompiledPage.axd handler with a d parameter.
            Assert.Contains("GetPrecompiledPageUrl: /PrecompiledPage.axd?d=", Get("Precompiled.aspx", null).Content.ReadAsStringAsync().Result);
        }

        [Theory]
        [InlineData(null, "NoAccess.aspx")]               // anonymous
        [InlineData("clerk", "NoAccess.aspx")]            // signed in, no admin level
        [InlineData("admin", "NoAccess.aspx?ITEM_KEY=X")] // item key: licence of the item refuses
        [InlineData("admin", "Users.aspx?type=USERS")]    // menu node by type: licence refuses
        public void GuardRefuses(string sUser, string sUrl)
        {
            // The guard answers every one of these cases with 403 Forbidden.
            Assert.Equal(HttpStatusCode.Forbidden, Get(sUrl, sUser).StatusCode);
        }

        [Fact]
        public void OutsideARequestEveryCheckRefuses()
        {
            // Without an HttpContext there is no request to check, so both helpers answer false.
            Assert.False(DornenoCheckAdminLevelAccess.CheckAccessibleByAdminLevel(null, "test"));
            Assert.False(DornenoCheckAdminLevelAccess.CanCheckPageAccessibility());
        }

        [Fact]
        public void MenuLookupIgnoresCaseAndQuery()
        {
            XmlDocument menu = DornenoAdminGlobal.GetAppMenuXmlDocumentObject(typeof(DornenoAdminGlobal).Assembly);
            // When asked for USERS.aspx with a query string, the lookup still returns the node
            // whose value is USERS.
            XmlNode node = DornenoCheckAdminLevelAccess.SelectSingleNode(menu, "//treenode[@navigateurl='USERS.aspx?x=1']");
            Assert.Equal("USERS", node.Attributes["value"].Value);
            // The path joins the given root marker and the parent node's key with pipes, which
            // gives |ADMINROOTNODE|_USERSROOT|.
            Assert.Equal("|ADMINROOTNODE|_USERSROOT|", DornenoAdminGlobal.GetPathFromAppMenu(node.ParentNode, "|ADMINROOTNODE|"));
            Assert.Null(DornenoCheckAdminLevelAccess.SelectSingleNode(menu, "//treenode[@navigateurl='Nothing.aspx']"));
            TreeNodeItem item = default(TreeNodeItem);
            item.ParseFromXmlNode(DornenoCheckAdminLevelAccess.SelectSingleNode(menu, "//treenode[@value='DISPOSALLIST|ACTIVE']"), "EN");
            // The rights key is the part of the node value before the pipe, so DISPOSALLIST|ACTIVE
            // is checked as DISPOSALLIST.
            Assert.Equal("DISPOSALLIST", item.RightsCheckKey);
        }

        [Fact]
        public void TypeFromFromListTypeOrWorkflowType()
        {
            var q = new NameValueCollection { { "WFTYPE", "DOCUMENT" } };
            // A WFTYPE in the query only counts on Workflow.aspx; the same query gives null for
            // another page.
            Assert.Equal("WORKFLOW|DOCUMENT", DornenoCheckAdminLevelAccess.FromListTypeOrWfType("/a/Workflow.aspx?WFTYPE=DOCUMENT", q));
            Assert.Null(DornenoCheckAdminLevelAccess.FromListTypeOrWfType("/a/Book.aspx?WFTYPE=DOCUMENT", q));
            q.Add("FROMLISTTYPE", "BOOK|<b>ADDRESS</b><script>x()</script>");
            // Once FROMLISTTYPE is present it is used instead of WFTYPE. Its script element is
            // dropped while the b element is kept.
            Assert.Equal("BOOK|<b>ADDRESS</b>", DornenoCheckAdminLevelAccess.FromListTypeOrWfType("/a/Workflow.aspx", q));
        }

        [Fact]
        public void WebResourceUrlEncodesTheTypeButNotTheFile()
        {
            // Only the type name is URL-encoded; the file path, spaces included, goes into the URL
            // as given.
            Assert.Equal("WebResourceFromPath.axd?type=" + System.Web.HttpUtility.UrlEncode(typeof(PrecompiledPageManager).AssemblyQualifiedName) + "&file=a b/c.js",
                WebResourceFromPath.GetUrl(typeof(PrecompiledPageManager), "a b/c.js"));
        }
    }
}

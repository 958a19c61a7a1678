/*
 * Tests the service-provider identity layer. A signed-in request asks the identity provider's data
 * service for a user, their rights and two password changes. Other tests check the local
 * password-strength rules and how service-operation URLs are built. The constructor installs the
 * shared settings hook before each test, and the request test installs it again inside its
 * separate AppDomain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Web;
using Backend.Tests.SAMLCommon;
using dk.nita.saml20.identity;
using Dorneno.DornenoDoc;
using Dorneno.SAML.ServiceProvider;
using Xunit;

namespace Backend.Tests.SAMLServiceProvider
{
    // 010 against the IdP data-service stand-in on 127.0.0.1:5042 (.ci/services/idpdataservice.sh).
    public class IdentityDataTests
    {
        public IdentityDataTests() { SamlSettings.Install(); }

        // A request of user Bram (not an admin). It runs in an AppDomain of its own: on Mono a
        // request context outside a hosted application changes how System.Configuration reads,
        // which must not reach the other tests.
        [Fact] // J42
        public void SignedInRequestAsksTheIdentityProvider()
        {
            // The new domain uses the test's base directory, so it loads the same assemblies. Its
            // results come back only as values stored with SetData and read here with GetData.
            AppDomain site = AppDomain.CreateDomain("site", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory });
            try
            {
                // These keys are set before DoCallBack, so the HttpContext built in the callback
                // runs with an application path of / rooted at the test directory.
                site.SetData(".appVPath", "/");
                site.SetData(".appPath", AppDomain.CurrentDomain.BaseDirectory);
                site.DoCallBack(AsBram);
                Assert.Equal("Bram Jansen / Gemeente Voorbeeld", site.GetData("user"));
                Assert.Equal("c0de0000-0000-4000-8000-000000000002", site.GetData("samlUserId"));
                Assert.Equal("Read, Change, Add|False|False", site.GetData("rights"));
                // The weak-password answer is compared with the Dutch resource text, because
                // AsBram passes nl for that change.
                Assert.Equal(Resources.GetString("PasswordWeak", "nl"), site.GetData("weak"));
                Assert.Equal("The current password is not correct.", site.GetData("wrongOld"));
            }
            finally { AppDomain.Unload(site); }
        }

        private static void AsBram()
        {
            // The hook is installed again here because static state belongs to each AppDomain, and
            // the constructor only set it in the test's own domain.
            SamlSettings.Install();
            var request = new HttpRequest("default.aspx", "https://voorbeeld.online.example/default.aspx", "");
            request.Cookies.Add(new HttpCookie("DornenoIdpAuth", "idp-session-bram"));
            // The context is set before any identity call, so those calls run as if inside a
            // request that carries the identity-provider session cookie.
            HttpContext.Current = new HttpContext(request, new HttpResponse(new StringWriter()));
            // The principal carries one attribute, and its value is what the test expects back
            // from SamlClient.UserId.
            HttpContext.Current.User = new GenericPrincipal(new Saml20Identity("bram", new Dictionary<string, string[]>
                { { "urn:oid:0.9.2342.19200300.100.1.1", new[] { "c0de0000-0000-4000-8000-000000000002" } } }), null);
            var d = AppDomain.CurrentDomain;
            var user = IdentityData.GetUserByEmail("Bram.Jansen@voorbeeld.example", true);
            d.SetData("user", user.FirstName + " " + user.Surname + " / " + user.Customer.Name);
            d.SetData("samlUserId", SamlClient.UserId.ToString());   // "bram" is no Guid: the uid attribute is used
            d.SetData("rights", IdentityData.GetRights("Documents") + "|" + IdentityData.CanRead("Customers") + "|" + IdentityData.CanChange("Users"));
            // The first change uses a new password that contains the user name of the address,
            // which the strength rules checked in PasswordStrength treat as weak. The second
            // change gives a wrong old password and expects the English message.
            d.SetData("weak", IdentityData.ChangeUserPassword(user.EmailAddress, "Start!Online9", "bram.jansen#2025", "nl"));
            d.SetData("wrongOld", IdentityData.ChangeUserPassword(user.EmailAddress, "Wrong#Pass1", "Sterk#Wachtwoord7", "en"));
        }

        /// <summary>
        /// All cases use the same address and old password. Together they show the rules: three
        /// character kinds are needed, a short password fails, the old password fails even with
        /// different letter case, and so does one containing the address's user name in any case.
        /// </summary>
        [Theory]
        [InlineData("Abcdefg1", true)]
        [InlineData("abcdefg1", false)]          // two kinds only
        [InlineData("Ab1!", false)]              // too short
        [InlineData("Old#Pass1", false)]         // the old password
        [InlineData("xJansen#99", false)]        // holds the user name of the address
        public void PasswordStrength(string newPassword, bool strong)
        {
            Assert.Equal(strong, DornenoGlobal.CheckPasswordStrength("jansen@voorbeeld.example", "old#pass1", newPassword));
        }

        [Fact]
        public void LocalPasswordChecksAnswerWithoutTheService()
        {
            // Both answers come back without a service call. A control character is refused
            // outright, and a short password gets the Dutch weak-password text.
            Assert.Equal(Resources.GetString("PasswordContainsInvalidChars", "en"), IdentityData.ChangeUserPassword("x@y.example", "a", "Bad\u0001Pass#1", "en"));
            Assert.StartsWith("Het wachtwoord is te zwak", IdentityData.ChangeUserPassword("x@y.example", "a", "short", "nl"));
            // The fr resource gives the same text as en.
            Assert.Equal(Resources.GetString("PasswordWeak", "en"), Resources.GetString("PasswordWeak", "fr"));
        }

        [Fact]
        public void ServiceOperationUrlUsesODataLiterals()
        {
            // The expected URL shows each value turned into an OData literal. A string is quoted,
            // with its apostrophe doubled and then URL-encoded. A Guid becomes guid'...' and a
            // bool becomes lower-case true. The null parameter is dropped, which leaves the
            // trailing &.
            var uri = IdentityData.BuildServiceOperationUrl("GetRights", new Dictionary<string, object>
                { { "sEntitySet", "O'Neil x" }, { "id", new Guid("c0de0000-0000-4000-8000-000000000002") }, { "b", true }, { "n", null } });
            Assert.Equal("http://127.0.0.1:5042/IdentityDataService.svc/GetRights?sEntitySet='O%27%27Neil+x'&id=guid'c0de0000-0000-4000-8000-000000000002'&b=true&", uri.OriginalString);
            // A DateTime becomes a datetime literal in ISO form, down to the second.
            Assert.Equal("datetime'2024-03-05T14:07:00'", IdentityData.WcfUrlEncode(new DateTime(2024, 3, 5, 14, 7, 0)));
        }
    }
}

/*
 * Runs a service-provider page request in a separate AppDomain whose configuration file is the
 * site's app.config. Inside it, the site's start-up settings are read first. Then a hand-built
 * HttpContext is set up with the IdP session cookie and a principal carrying a Saml20Identity with
 * attributes. After that, SamlClient's user properties and IdentityData's lookups, licence,
 * rights, update and password-change calls are printed. The cookie value enters through AppDomain
 * data, and the domain is unloaded once the callback returns.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Web;
using dk.nita.saml20.identity;
using Dorneno.SAML.ServiceProvider;

namespace Examples
{
    // J42 (010_DornenoSAMLServiceProvider): a page request of a service-provider site, signed in at the IdP:
    // SamlClient reads the SAML identity, IdentityData asks the IdP's data service (the stand-in
    // stubs/IdpDataService on 127.0.0.1:5042, .ci/services/idpdataservice.sh).
    // The site's config file (data/samlserviceprovider/app.config: federation section, DataServiceUri, key) is
    // given to an AppDomain of its own, as a web site has its own web.config.
    // mono examples/bin/Debug/Examples.exe SamlServiceProvider [IdP session cookie, default idp-session-anna]
    public static class SamlServiceProvider
    {
        public static void Run(string[] args)
        {
            // ApplicationBase stays the program folder, so the new domain loads the same
            // assemblies; only the configuration file differs.
            var setup = new AppDomainSetup
            {
                ApplicationBase = AppDomain.CurrentDomain.BaseDirectory,
                ConfigurationFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "samlserviceprovider", "app.config"),
            };
            AppDomain site = AppDomain.CreateDomain("site", null, setup);
            // the application's virtual path and folder, as a web host sets them (System.Web's configuration needs them)
            site.SetData(".appVPath", "/");
            site.SetData(".appPath", setup.ApplicationBase);
            site.SetData("cookie", args.Length > 0 ? args[0] : "idp-session-anna");
            // DoCallBack runs InSite inside the site domain, so each configuration read there sees
            // the site's file.
            site.DoCallBack(InSite);
            AppDomain.Unload(site);
        }

        /// <summary>
        /// Runs only in the site domain and takes its input from AppDomain data rather than from
        /// parameters.
        /// </summary>
        private static void InSite()
        {
            // start-up: what the site reads from its config file. On Mono this must come before the
            // request context below: once System.Web's runtime is loaded outside a hosted application,
            // ConfigurationManager goes through WebConfigurationManager and finds no web.config (README).
            Console.WriteLine("== SamlClient");
            Console.WriteLine("ServiceProviderID = " + SamlClient.ServiceProviderID);
            Console.WriteLine("GetBaseUri        = " + SamlClient.GetBaseUri());
            // A snapshot of appSettings taken before System.Web loads; later setting reads go to
            // this dictionary instead of ConfigurationManager.
            var settings = ConfigurationManager.AppSettings.AllKeys.ToDictionary(k => k, k => ConfigurationManager.AppSettings[k]);
            Dorneno.SAML.Common.Configuration.GetSettingFunc = name => settings.TryGetValue(name, out string v) ? v : null;
            Console.WriteLine("DataServiceUri    = " + Dorneno.SAML.Common.Configuration.DataServiceUri);
            System.Diagnostics.Trace.WriteLine("site started");
            System.Net.WebRequest.Create(Dorneno.SAML.Common.Configuration.DataServiceUri); // loads system.net's settings

            // the request: the IdP's session cookie, and the identity that the SAML sign-in gave
            var request = new HttpRequest("default.aspx", "https://voorbeeld.online.example/default.aspx", "");
            // The cookie value is the one Run stored with SetData: the first argument or the
            // default.
            request.Cookies.Add(new HttpCookie("DornenoIdpAuth", (string)AppDomain.CurrentDomain.GetData("cookie")));
            // SamlClient's user properties below are read with this context and principal in
            // place.
            HttpContext.Current = new HttpContext(request, new HttpResponse(new StringWriter()));
            // The identity's name equals the value of the first attribute, one attribute carries
            // two values that the department output lists in full, and the principal has no roles.
            HttpContext.Current.User = new GenericPrincipal(new Saml20Identity("c0de0000-0000-4000-8000-000000000001", new Dictionary<string, string[]>
            {
                { "urn:oid:0.9.2342.19200300.100.1.1", new[] { "c0de0000-0000-4000-8000-000000000001" } },
                { "urn:oid:0.9.2342.19200300.100.1.3", new[] { "anna.devries@voorbeeld.example" } },
                { "urn:oid:2.5.4.3", new[] { "Anna de Vries" } },
                { "urn:oid:2.5.4.10", new[] { "Gemeente Voorbeeld" } },
                { "urn:oid:2.5.4.11", new[] { "Burgerzaken", "Archief" } },
            }), null);

            Console.WriteLine("UserId            = " + SamlClient.UserId);
            Console.WriteLine("UserEmail         = " + SamlClient.UserEmail);
            Console.WriteLine("UserFullName      = " + SamlClient.UserFullName);
            Console.WriteLine("UserCompany       = " + SamlClient.UserCompany);
            Console.WriteLine("UserDepartment    = " + SamlClient.UserDepartment + " (of " + string.Join(", ", SamlClient.GetSamlAttributeArray("urn:oid:2.5.4.11")) + ")");

            Console.WriteLine("== IdentityData");
            string sp = SamlClient.ServiceProviderID;
            // user is used without a null check from the phone update on, so a lookup that finds
            // nobody ends in a NullReferenceException there; customer.Id below likewise needs a
            // customer to have been found.
            var user = IdentityData.GetUserByEmail(SamlClient.UserEmail, true);
            Console.WriteLine("GetUserByEmail    = " + (user == null ? "null" : $"{user.FirstName} {user.Prefix} {user.Surname}, admin {user.IsAdmin}, customer {user.Customer?.Name}"));
            var byId = IdentityData.GetUserById(SamlClient.UserId);
            Console.WriteLine("GetUserById       = " + (byId == null ? "null" : byId.EmailAddress + ", phone " + byId.PhoneNumber));
            Console.WriteLine("deleted user      = " + (IdentityData.GetUserByEmail("Oud.Account@oost.example") == null ? "null (deleted)" : "found"));
            Console.WriteLine("GetCustomersForApplication = " + string.Join(", ", IdentityData.GetCustomersForApplication(sp).Select(c => c.Name)));
            var customer = IdentityData.GetCustomerBySubDomain(sp, "voorbeeld");
            Console.WriteLine("GetCustomerBySubDomain(voorbeeld) = " + customer?.Name + " " + customer?.Id);
            Console.WriteLine("GetCustomerBySubDomain(oost)      = " + (IdentityData.GetCustomerBySubDomain(sp, "oost")?.Name ?? "null (licence expired)"));
            Console.WriteLine("IsCustomerLicensed(voorbeeld)     = " + IdentityData.IsCustomerLicensed(customer.Id, sp));
            // The same customer id is asked about another subdomain and about its own.
            Console.WriteLine("IsSubdomainTaken(oost)            = " + IdentityData.IsSubdomainTaken("oost", customer.Id) + ", (voorbeeld, own) = " + IdentityData.IsSubdomainTaken("voorbeeld", customer.Id));
            Guid customerId = IdentityData.GetCustomerID("L-1001");
            Console.WriteLine("GetCustomerID(L-1001)             = " + customerId);
            var licenceId = new Guid("9d1e0000-0000-4000-8000-000000000001"); // the site's licence (L-1001)
            Console.WriteLine("GetValidAttributesForLicense      = " + string.Join(", ", IdentityData.GetValidAttributesForLicense(licenceId).Select(a => a.Name + "=" + a.Value)));
            Console.WriteLine("GetAttributeValue(MaxUsers)       = " + IdentityData.GetAttributeValue("MaxUsers"));
            Console.WriteLine("GetRights(Users)                  = " + IdentityData.GetRights("Users") + "; CanRead " + IdentityData.CanRead("Users") + ", CanChange " + IdentityData.CanChange("Users"));
            Console.WriteLine("IsDevDatabase                     = " + IdentityData.IsDevDatabase);

            user.PhoneNumber = "010-7654321";
            // The phone number is changed on the object, saved, then read back by id to show the
            // stored value.
            Console.WriteLine("UpdateUser(phone)                 = " + IdentityData.UpdateUser(user) + "; now " + IdentityData.GetUserById(user.Id).PhoneNumber);

            Console.WriteLine("== ChangeUserPassword");
            // The failing attempts come first, each giving the current password as old; then the
            // change and the change back follow, so a rerun starts from the same password.
            Console.WriteLine("weak            : " + IdentityData.ChangeUserPassword(user.EmailAddress, "Welkom#2024", "welkom", "en"));
            Console.WriteLine("weak (nl)       : " + IdentityData.ChangeUserPassword(user.EmailAddress, "Welkom#2024", "anna.devries1!", "nl"));
            Console.WriteLine("control char    : " + IdentityData.ChangeUserPassword(user.EmailAddress, "Welkom#2024", "Nieuw\t#2025x", "en"));
            Console.WriteLine("wrong old       : " + IdentityData.ChangeUserPassword(user.EmailAddress, "Fout#0000", "Nieuw#2025x", "en"));
            Console.WriteLine("changed         : \"" + IdentityData.ChangeUserPassword(user.EmailAddress, "Welkom#2024", "Nieuw#2025x", "en") + "\"");
            // The change back identifies the user by the id string instead of the e-mail address.
            Console.WriteLine("changed back    : \"" + IdentityData.ChangeUserPassword(user.Id.ToString(), "Nieuw#2025x", "Welkom#2024", "en") + "\"");
        }
    }
}

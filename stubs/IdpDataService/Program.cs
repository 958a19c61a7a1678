// Stand-in for the identity provider's OData V2 data service (IdentityDataService.svc), see ABOUT.md:
// answers the entity-set queries and service operations that 010's IdentityData makes, from
// idp-data.xml, on 127.0.0.1 only, port from the first argument.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml.Linq;
using Dorneno.DornenoDoc;
using Dorneno.SAML.Common;
using Dorneno.SAML.ServiceProvider;
using Dorneno.SAML.ServiceProvider.IdentityDataService;

namespace Stubs.IdpDataService
{
    internal static class Program
    {
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace D = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        private static readonly XNamespace M = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        private const string ModelNamespace = "IdentityModel";

        // entity set → element name in the data file and entity class of 010
        private static readonly Dictionary<string, Type> EntitySets = new Dictionary<string, Type>
        {
            { "Users", typeof(User) }, { "Customers", typeof(Customer) }, { "Licenses", typeof(License) },
            { "LicenseAttributes", typeof(LicenseAttribute) }, { "Applications", typeof(Application) },
        };

        private static XElement _data;
        private static string _key;
        private static string _serviceRoot;

        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5042;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "idp-data.xml");
            _data = XDocument.Load(dataFile).Root;
            _key = ConfigurationManager.AppSettings["RIJNDAELKEY"];

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"IdP data service stand-in on http://127.0.0.1:{port}/IdentityDataService.svc ({_data.Elements("User").Count()} users, {_data.Elements("Customer").Count()} customers)");
            while (true)
            {
                var ctx = listener.GetContext();
                try { Handle(ctx); }
                catch (Exception e) { Error(ctx, 500, e.Message); }
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            string path = req.Url.AbsolutePath;
            int svc = path.IndexOf(".svc", StringComparison.OrdinalIgnoreCase);
            if (svc < 0) { Error(ctx, 404, "Resource not found for the segment '" + path + "'."); return; }
            _serviceRoot = $"http://{req.Url.Authority}{path.Substring(0, svc + 4)}/";
            string segment = Uri.UnescapeDataString(path.Substring(svc + 4).Trim('/'));
            var query = ParseQuery(req.Url.Query);
            Console.WriteLine($"{req.HttpMethod} {segment} {string.Join(" ", query.Select(q => q.Key + "=" + (q.Value.Length > 40 ? q.Value.Substring(0, 40) + "…" : q.Value)))} (SP {req.Headers["ServiceProviderId"]})");

            // the caller's sign-in: the DornenoIdpAuth header carries the IdP session cookie
            XElement user = _data.Elements("User").FirstOrDefault(u => (string)u.Attribute("authCookie") == (req.Headers["DornenoIdpAuth"] ?? "") && u.Attribute("DeletedOn") == null);
            if (user == null) { Error(ctx, 401, "Not signed in at the identity provider."); return; }
            if (req.HttpMethod != "GET") { Error(ctx, 405, "Only GET is served."); return; }

            Match m = Regex.Match(segment, @"^(\w+)(?:\((.*)\))?$");
            if (!m.Success) { Error(ctx, 404, "Resource not found for the segment '" + segment + "'."); return; }
            string name = m.Groups[1].Value;
            if (EntitySets.ContainsKey(name))
            {
                QueryEntitySet(ctx, name, m.Groups[2].Value, query);
                return;
            }
            var a = query.Where(q => !q.Key.StartsWith("$")).ToDictionary(q => q.Key, q => ParseLiteral(q.Value));
            switch (name)
            {
                case "GetCustomersForApplication":
                    Feed(ctx, "Customers", LicensedCustomers(Arg<string>(a, "sServiceID")));
                    break;
                case "GetCustomerBySubDomain":
                    var customer = LicensedCustomers(Arg<string>(a, "sServiceID"))
                        .FirstOrDefault(c => string.Equals((string)c.Attribute("SubdomainName"), Arg<string>(a, "sSubdomainName"), StringComparison.OrdinalIgnoreCase));
                    if (customer == null) Error(ctx, 404, "Resource not found for the segment 'GetCustomerBySubDomain'.");
                    else Entry(ctx, "Customers", customer);
                    break;
                case "IsCustomerLicensed":
                    Primitive(ctx, name, LicensedCustomers(Arg<string>(a, "serviceProviderId")).Any(c => Id(c) == Arg<Guid>(a, "gCustomerId")));
                    break;
                case "IsSubdomainTaken":
                    Primitive(ctx, name, _data.Elements("Customer").Any(c => Id(c) != Arg<Guid>(a, "gCustomerId")
                        && string.Equals((string)c.Attribute("SubdomainName"), Arg<string>(a, "sSubdomainName"), StringComparison.OrdinalIgnoreCase)));
                    break;
                case "GetValidAttributesForLicense":
                    Feed(ctx, "LicenseAttributes", _data.Elements("LicenseAttribute")
                        .Where(la => Guid.Parse((string)la.Attribute("license")) == Arg<Guid>(a, "licenseId") && IsValidNow(la)));
                    break;
                case "GetAttributeValue":
                    {
                        // the attribute of the signed-in user's customer's valid licence for that service provider
                        var licence = ValidLicences(Arg<string>(a, "sServiceProviderID")).FirstOrDefault(l => (string)l.Attribute("CustomerId") == (string)user.Attribute("CustomerId"));
                        var attribute = licence == null ? null : _data.Elements("LicenseAttribute")
                            .FirstOrDefault(la => (string)la.Attribute("license") == (string)licence.Attribute("Id") && (string)la.Attribute("Name") == Arg<string>(a, "sAttribute") && IsValidNow(la));
                        Primitive(ctx, name, (string)attribute?.Attribute("Value"));
                    }
                    break;
                case "GetCustomerID":
                    {
                        var licence = _data.Elements("License").FirstOrDefault(l => (string)l.Attribute("LicenseNumber") == Arg<string>(a, "sLicenseName") && IsValidNow(l));
                        Primitive(ctx, name, licence == null ? Guid.Empty : Guid.Parse((string)licence.Attribute("CustomerId")));
                    }
                    break;
                case "GetRights":
                    {
                        int rights = (bool?)user.Attribute("IsAdmin") == true ? (int)(Rights.Read | Rights.Change | Rights.Add | Rights.Delete)
                            : (int?)_data.Elements("right").FirstOrDefault(r => (string)r.Attribute("user") == (string)user.Attribute("Id")
                                && (string)r.Attribute("entitySet") == Arg<string>(a, "sEntitySet"))?.Attribute("rights") ?? 0;
                        Primitive(ctx, name, rights);
                    }
                    break;
                case "IsDevDatabase":
                    Primitive(ctx, name, (bool?)_data.Attribute("devDatabase") == true);
                    break;
                case "UpdateUser":
                    Primitive(ctx, name, UpdateUser(user, Arg<string>(a, "sZippedSerializedString")));
                    break;
                case "ChangePassword":
                    Primitive(ctx, name, ChangePassword(user, Decrypt(Arg<string>(a, "sOldPassword")), Decrypt(Arg<string>(a, "sNewPassword")), "en") == null);
                    break;
                case "ChangeUserPassword":
                    {
                        string id = Arg<string>(a, "sUserIdOrEmail") ?? "";
                        var target = _data.Elements("User").FirstOrDefault(u => u.Attribute("DeletedOn") == null
                            && (string.Equals((string)u.Attribute("EmailAddress"), id, StringComparison.OrdinalIgnoreCase) || string.Equals((string)u.Attribute("Id"), id, StringComparison.OrdinalIgnoreCase)));
                        string lang = Arg<string>(a, "sLanguageCode");
                        string message = target == null ? Text("UserUnknown", lang)
                            : ChangePassword(target, Decrypt(Arg<string>(a, "sOldPassword")), Decrypt(Arg<string>(a, "sNewPassword")), lang);
                        Primitive(ctx, name, message ?? "");
                    }
                    break;
                default:
                    Error(ctx, 404, "Resource not found for the segment '" + name + "'.");
                    break;
            }
        }

        #region Entity sets: key look-up, $filter (eq, and), $top, $expand

        private static void QueryEntitySet(HttpListenerContext ctx, string set, string key, Dictionary<string, string> query)
        {
            string element = EntitySets[set].Name;
            IEnumerable<XElement> rows = _data.Elements(element);
            if (key.Length > 0)
            {
                object keyValue = ParseLiteral(key);
                var row = rows.FirstOrDefault(r => Equal(r, "Id", keyValue));
                if (row == null) Error(ctx, 404, "Resource not found for the segment '" + set + "'.");
                else Entry(ctx, set, row, Expand(query));
                return;
            }
            // Only $filter, $top and $expand are read here; $orderby, $skip and $select pass
            // without effect or error. An OData V2 service applies them.
            if (query.TryGetValue("$filter", out string filter))
            {
                var clauses = SplitAnd(filter);
                rows = rows.Where(r => clauses.All(c => Equal(r, c.Key, c.Value)));
            }
            if (query.TryGetValue("$top", out string top))
            {
                // A $top that is not an integer throws here and is answered with 500. An OData
                // service answers 400 Bad Request.
                rows = rows.Take(int.Parse(top, CultureInfo.InvariantCulture));
            }
            Feed(ctx, set, rows.ToList(), Expand(query));
        }

        private static string[] Expand(Dictionary<string, string> query)
        {
            return query.TryGetValue("$expand", out string expand) ? expand.Split(',').Select(s => s.Trim()).ToArray() : new string[0];
        }

        /// <summary>
        /// "(A eq 'x') and (B eq null)" → [(A, "x"), (B, null)]. Only eq joined by and is understood.
        /// </summary>
        private static List<KeyValuePair<string, object>> SplitAnd(string filter)
        {
            var result = new List<KeyValuePair<string, object>>();
            foreach (string part in Regex.Split(filter, @"\)\s+and\s+\("))
            {
                Match m = Regex.Match(part.Trim().TrimStart('(').TrimEnd(')'), @"^(\w+)\s+eq\s+(.+)$");
                // Any other operator, such as ne, gt, lt or or, and any function throws here, so
                // the caller gets a 500. An OData V2 service evaluates them.
                if (!m.Success) throw new NotSupportedException("$filter not understood: " + filter);
                result.Add(new KeyValuePair<string, object>(m.Groups[1].Value, ParseLiteral(m.Groups[2].Value.Trim())));
            }
            return result;
        }

        private static bool Equal(XElement row, string property, object value)
        {
            string s = (string)row.Attribute(property);
            if (value == null) return s == null;
            if (s == null) return false;
            switch (value)
            {
                case Guid g: return Guid.TryParse(s, out Guid sg) && sg == g;
                case bool b: return bool.Parse(s) == b;
                case DateTime dt: return DateTime.Parse(s, CultureInfo.InvariantCulture) == dt;
                case long l: return long.Parse(s, CultureInfo.InvariantCulture) == l;
                default: return s == (string)value;
            }
        }

        #endregion

        #region Rules of the data

        private static Guid Id(XElement e) => Guid.Parse((string)e.Attribute("Id"));

        private static bool IsValidNow(XElement e)
        {
            DateTime now = DateTime.Now;
            return e.Attribute("DeletedOn") == null
                && (e.Attribute("ValidFrom") == null || (DateTime)e.Attribute("ValidFrom") <= now)
                && (e.Attribute("ValidUntil") == null || (DateTime)e.Attribute("ValidUntil") >= now);
        }

        private static IEnumerable<XElement> ValidLicences(string serviceProviderId)
        {
            var application = _data.Elements("Application").FirstOrDefault(ap => (string)ap.Attribute("ServiceProviderId") == serviceProviderId && ap.Attribute("DeletedOn") == null);
            if (application == null) return Enumerable.Empty<XElement>();
            return _data.Elements("License").Where(l => (string)l.Attribute("application") == (string)application.Attribute("Id") && IsValidNow(l));
        }

        /// <summary>
        /// Customers (not deleted) with a licence for the application of this service provider that is valid now.
        /// </summary>
        private static List<XElement> LicensedCustomers(string serviceProviderId)
        {
            var ids = new HashSet<string>(ValidLicences(serviceProviderId).Select(l => ((string)l.Attribute("CustomerId")).ToLowerInvariant()));
            return _data.Elements("Customer").Where(c => c.Attribute("DeletedOn") == null && ids.Contains(((string)c.Attribute("Id")).ToLowerInvariant())).ToList();
        }

        /// <summary>
        /// The changed user in the form DornenoGlobal.Serialize makes (gzip of DataContract XML, base64):
        /// the user may change only himself, unless he is an admin of the same customer. The
        /// contact fields are taken over.
        /// </summary>
        private static bool UpdateUser(XElement caller, string zipped)
        {
            if (string.IsNullOrEmpty(zipped)) return false;
            User changed;
            using (var zip = new GZipStream(new MemoryStream(Convert.FromBase64String(zipped)), CompressionMode.Decompress))
            {
                changed = (User)new DataContractSerializer(typeof(User), null, int.MaxValue, false, true, null).ReadObject(zip);
            }
            var target = _data.Elements("User").FirstOrDefault(u => Id(u) == changed.Id && u.Attribute("DeletedOn") == null);
            if (target == null) return false;
            bool allowed = target == caller || ((bool?)caller.Attribute("IsAdmin") == true && (string)caller.Attribute("CustomerId") == (string)target.Attribute("CustomerId"));
            if (!allowed) return false;
            foreach (string p in new[] { "FirstName", "Prefix", "Surname", "PhoneNumber", "PreferredLanguage" })
            {
                target.SetAttributeValue(p, typeof(User).GetProperty(p).GetValue(changed));
            }
            target.SetAttributeValue("UpdatedOn", DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
            target.SetAttributeValue("UpdatedBy", (string)caller.Attribute("Id"));
            return true;
        }

        /// <summary>
        /// null when changed, else the message why not (in the language asked for).
        /// </summary>
        private static string ChangePassword(XElement user, string oldPassword, string newPassword, string lang)
        {
            if (oldPassword == null || newPassword == null) return Text("PasswordNotReadable", lang);
            if (Hash(oldPassword) != (string)user.Attribute("passwordSha256")) return Text("PasswordIncorrect", lang);
            if (DornenoGlobal.ContainsControlCharacters(newPassword)) return Resources.GetString("PasswordContainsInvalidChars", lang);
            if (!DornenoGlobal.CheckPasswordStrength((string)user.Attribute("EmailAddress"), oldPassword, newPassword)) return Resources.GetString("PasswordWeak", lang);
            user.SetAttributeValue("passwordSha256", Hash(newPassword));
            return null;
        }

        private static string Hash(string s)
        {
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(s)));
        }

        private static string Decrypt(string cipher)
        {
            try { return Encryption.RijndaelDecrypt(cipher, _key); }
            catch (Exception e) when (e is FormatException || e is CryptographicException || e is ArgumentNullException) { return null; }
        }

        private static string Text(string key, string lang)
        {
            bool nl = string.Equals(lang, "nl", StringComparison.OrdinalIgnoreCase);
            switch (key)
            {
                case "PasswordIncorrect": return nl ? "Het huidige wachtwoord is niet juist." : "The current password is not correct.";
                case "UserUnknown": return nl ? "Deze gebruiker is onbekend." : "This user is unknown.";
                default: return nl ? "Het wachtwoord kon niet worden gelezen." : "The password could not be read.";
            }
        }

        #endregion

        #region URL literals

        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>();
            foreach (string pair in query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0) result[HttpUtility.UrlDecode(pair.Substring(0, eq))] = HttpUtility.UrlDecode(pair.Substring(eq + 1));
            }
            return result;
        }

        /// <summary>
        /// The OData V2 URI literal forms: 'text' ('' for '), guid'…', datetime'…', true, false, null, numbers.
        /// </summary>
        private static object ParseLiteral(string s)
        {
            Match m;
            if (s == "null") return null;
            if (s == "true" || s == "false") return s == "true";
            if ((m = Regex.Match(s, @"^guid'([0-9a-fA-F-]{36})'$")).Success) return Guid.Parse(m.Groups[1].Value);
            if ((m = Regex.Match(s, @"^datetime'(.+)'$")).Success) return DateTime.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            if ((m = Regex.Match(s, @"^'(.*)'$", RegexOptions.Singleline)).Success) return m.Groups[1].Value.Replace("''", "'");
            if ((m = Regex.Match(s, @"^(-?\d+)L?$")).Success) return long.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
            // OData V2 also defines decimal (1.5M), double (2.0d), single (2.0f), binary (X'…'),
            // datetimeoffset'…' and time'…' literals. This stub does not read them, and they end
            // as a 500 answer. An unsuffixed integer, which is Int32 in OData, is read here as a
            // long, the same as 123L.
            throw new NotSupportedException("literal not understood: " + s);
        }

        private static T Arg<T>(Dictionary<string, object> args, string name)
        {
            return args.TryGetValue(name, out object v) && v is T t ? t : default(T);
        }

        #endregion

        #region Atom answers

        private static void Feed(HttpListenerContext ctx, string set, IEnumerable<XElement> rows, string[] expand = null)
        {
            var feed = new XElement(Atom + "feed",
                new XAttribute(XNamespace.Xml + "base", _serviceRoot),
                new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M),
                new XElement(Atom + "title", new XAttribute("type", "text"), set),
                new XElement(Atom + "id", _serviceRoot + set),
                new XElement(Atom + "updated", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                new XElement(Atom + "link", new XAttribute("rel", "self"), new XAttribute("title", set), new XAttribute("href", set)),
                rows.Select(r => EntryElement(set, r, expand)));
            Reply(ctx, 200, "application/atom+xml;charset=utf-8", feed);
        }

        private static void Entry(HttpListenerContext ctx, string set, XElement row, string[] expand = null)
        {
            var entry = EntryElement(set, row, expand);
            entry.Add(new XAttribute(XNamespace.Xml + "base", _serviceRoot), new XAttribute(XNamespace.Xmlns + "d", D), new XAttribute(XNamespace.Xmlns + "m", M));
            Reply(ctx, 200, "application/atom+xml;charset=utf-8", entry);
        }

        private static XElement EntryElement(string set, XElement row, string[] expand)
        {
            Type type = EntitySets[set];
            string self = $"{set}(guid'{(string)row.Attribute("Id")}')";
            var properties = new XElement(M + "properties");
            foreach (PropertyInfo p in type.GetProperties())
            {
                Type t = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
                // This stub also leaves out properties whose types EdmType does not map, such as
                // decimal, double or byte[]. An OData V2 service writes them as Edm.Decimal,
                // Edm.Double or Edm.Binary.
                string edm = EdmType(t);
                if (edm == null) continue; // navigation properties and DateTimeOffset (not a V2 type) are left out
                string value = (string)row.Attribute(p.Name);
                var prop = new XElement(D + p.Name);
                if (edm != "Edm.String") prop.Add(new XAttribute(M + "type", edm));
                if (value == null)
                {
                    if (t.IsValueType && Nullable.GetUnderlyingType(p.PropertyType) == null) continue; // not nullable: leave the default
                    prop.Add(new XAttribute(M + "null", "true"));
                }
                else prop.Add(edm == "Edm.DateTime" ? DateTime.Parse(value, CultureInfo.InvariantCulture).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture) : value);
                properties.Add(prop);
            }
            var entry = new XElement(Atom + "entry",
                new XElement(Atom + "id", _serviceRoot + self),
                new XElement(Atom + "title", new XAttribute("type", "text")),
                new XElement(Atom + "updated", DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ")),
                new XElement(Atom + "author", new XElement(Atom + "name")),
                new XElement(Atom + "link", new XAttribute("rel", "edit"), new XAttribute("title", type.Name), new XAttribute("href", self)));
            foreach (string nav in expand ?? new string[0])
            {
                // to-one links through <Nav>Id, e.g. User.Customer through CustomerId
                var related = _data.Elements(nav).FirstOrDefault(e => (string)e.Attribute("Id") == (string)row.Attribute(nav + "Id"));
                // This stub skips without error an $expand name that matches no entity set here.
                // An OData V2 service answers such a name with an error and expands a to-many
                // navigation as an inline feed.
                string relatedSet = EntitySets.FirstOrDefault(s => s.Value.Name == nav).Key;
                if (relatedSet == null) continue;
                entry.Add(new XElement(Atom + "link",
                    new XAttribute("rel", "http://schemas.microsoft.com/ado/2007/08/dataservices/related/" + nav),
                    new XAttribute("type", "application/atom+xml;type=entry"), new XAttribute("title", nav), new XAttribute("href", self + "/" + nav),
                    new XElement(M + "inline", related == null ? null : EntryElement(relatedSet, related, null))));
            }
            entry.Add(new XElement(Atom + "category", new XAttribute("term", ModelNamespace + "." + type.Name),
                    new XAttribute("scheme", "http://schemas.microsoft.com/ado/2007/08/dataservices/scheme")),
                new XElement(Atom + "content", new XAttribute("type", "application/xml"), properties));
            return entry;
        }

        private static string EdmType(Type t)
        {
            if (t == typeof(string)) return "Edm.String";
            if (t == typeof(Guid)) return "Edm.Guid";
            if (t == typeof(bool)) return "Edm.Boolean";
            if (t == typeof(DateTime)) return "Edm.DateTime";
            if (t == typeof(long)) return "Edm.Int64";
            if (t == typeof(int)) return "Edm.Int32";
            return null;
        }

        private static void Primitive(HttpListenerContext ctx, string name, object value)
        {
            var e = new XElement(D + name, new XAttribute(XNamespace.Xmlns + "m", M));
            if (value == null) e.Add(new XAttribute(M + "null", "true"));
            else
            {
                string edm = EdmType(value.GetType());
                if (edm != "Edm.String") e.Add(new XAttribute(M + "type", edm));
                e.Add(value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture));
            }
            Reply(ctx, 200, "application/xml;charset=utf-8", e);
        }

        private static void Error(HttpListenerContext ctx, int status, string message)
        {
            Console.WriteLine($"  → {status} {message}");
            Reply(ctx, status, "application/xml;charset=utf-8",
                new XElement(M + "error", new XElement(M + "code", ""), new XElement(M + "message", new XAttribute(XNamespace.Xml + "lang", "en-US"), message)));
        }

        private static void Reply(HttpListenerContext ctx, int status, string contentType, XElement body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(new XDocument(new XDeclaration("1.0", "utf-8", "yes"), body).Declaration + "\n" + body.ToString(SaveOptions.DisableFormatting));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.Headers["DataServiceVersion"] = "1.0;";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        #endregion
    }
}

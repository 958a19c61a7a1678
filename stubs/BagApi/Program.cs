// Stand-in for the BAG API (see ABOUT.md): answers the routes that BAG.Client._Client calls from
// bag-data.json, on 127.0.0.1 only, port from the first argument.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.BagApi
{
    internal static class Program
    {
        private static JArray _objects, _panden;

        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5035;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "bag-data.json");
            var data = JObject.Parse(File.ReadAllText(dataFile));
            _objects = (JArray)data["objects"];
            _panden = (JArray)data["panden"];

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"BAG API stand-in on http://127.0.0.1:{port}/ ({_objects.Count} objects, {_panden.Count} panden)");
            while (true)
            {
                var ctx = listener.GetContext();
                try { Handle(ctx); }
                catch (Exception e) { Reply(ctx, 500, new JObject { ["error"] = e.Message }); }
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            if (!BAG.Shared.Token.IsValid(req.Headers["token"] ?? ""))
            {
                Reply(ctx, 401, new JObject { ["error"] = "invalid or expired token" });
                return;
            }
            string path = req.Url.AbsolutePath.TrimEnd('/');
            string body = req.HasEntityBody ? new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd() : null;
            Match m;

            if (req.HttpMethod == "GET" && path == "/api/Postcode")
            {
                string pc = Normalize(req.QueryString["postalCode"]);
                if (!Regex.IsMatch(pc, "^[1-9][0-9]{3}[A-Z]{2}$")) { Reply(ctx, 400, new JObject { ["error"] = "InvalidPostalCode" }); return; }
                int.TryParse(req.QueryString["houseNumber"], out int nr);
                var o = _objects.FirstOrDefault(x => Normalize((string)x["postalCode"]) == pc && (int)x["houseNumber"] == nr);
                Reply(ctx, o == null ? 404 : 200, o == null ? null : new JObject { ["street"] = o["street"], ["city"] = o["city"] });
            }
            else if (req.HttpMethod == "GET" && (m = Regex.Match(path, @"^/api/AdresseerbaarObject/(\d+)$")).Success)
            {
                var o = ById(_objects, m.Groups[1].Value);
                Reply(ctx, o == null ? 404 : 200, Public(o));
            }
            else if (req.HttpMethod == "POST" && path == "/api/AdresseerbaarObject/find")
            {
                Reply(ctx, 200, Find(JObject.Parse(body ?? "{}"), req.QueryString["pageNumber"], req.QueryString["pageSize"]));
            }
            else if (req.HttpMethod == "POST" && path == "/api/Location/find")
            {
                string id = (string)JObject.Parse(body ?? "{}")["id"];
                var o = ById(_objects, id) ?? ById(_panden, id);
                Reply(ctx, o?["location"] == null ? 404 : 200, o?["location"]);
            }
            else if (req.HttpMethod == "GET" && (m = Regex.Match(path, @"^/api/GeoObject/(\d+)$")).Success)
            {
                var o = ById(_objects, m.Groups[1].Value);
                var p = o == null ? ById(_panden, m.Groups[1].Value) : null;
                if (o == null && p == null) Reply(ctx, 404, null);
                else Reply(ctx, 200, o != null ? new JObject { ["adresseerbaarObject"] = Public(o) } : new JObject { ["pand"] = p });
            }
            else if (req.HttpMethod == "GET" && (m = Regex.Match(path, @"^/api/Pand/(\d+)$")).Success)
            {
                var p = ById(_panden, m.Groups[1].Value);
                Reply(ctx, p == null ? 404 : 200, p);
            }
            else if (req.HttpMethod == "POST" && path == "/api/Sync/findUpdated")
            {
                var notFound = new JArray(); var notUpdated = new JArray(); var updated = new JArray();
                foreach (var q in JArray.Parse(body ?? "[]"))
                {
                    var o = ById(_objects, (string)q["id"]);
                    if (o == null) notFound.Add(q["id"]);
                    else if ((DateTimeOffset)o["lastUpdated"] > (DateTimeOffset)q["updatedSince"]) updated.Add(Public(o));
                    else notUpdated.Add(new JObject { ["id"] = o["id"], ["lastUpdated"] = o["lastUpdated"] });
                }
                Reply(ctx, 200, new JObject { ["notFound"] = notFound, ["notUpdated"] = notUpdated, ["updated"] = updated });
            }
            else Reply(ctx, 404, new JObject { ["error"] = "no such route" });
        }

        // Postal code (with house number) or city + street + house number; paged, page 1 of 10 by default.
        private static JObject Find(JObject q, string pageNumber, string pageSize)
        {
            string pc = Normalize((string)q["postalCode"]), city = (string)q["city"], street = (string)q["street"];
            int? nr = (int?)q["houseNumber"];
            string result;
            JToken[] hits = new JToken[0];
            if (pc.Length > 0 && !Regex.IsMatch(pc, "^[1-9][0-9]{3}[A-Z]{2}$")) result = "InvalidPostalCode";
            else if (nr != null && nr <= 0) result = "InvalidHouseNumber";
            else if (pc.Length == 0 && (string.IsNullOrEmpty(city) || string.IsNullOrEmpty(street) || nr == null)) result = "CityStreetAndHouseNumberMustBeProvided";
            else
            {
                hits = _objects.Where(o => (pc.Length > 0
                        ? Normalize((string)o["postalCode"]) == pc
                        : string.Equals((string)o["city"], city, StringComparison.OrdinalIgnoreCase) && string.Equals((string)o["street"], street, StringComparison.OrdinalIgnoreCase))
                    && (nr == null || (int)o["houseNumber"] == nr)).ToArray();
                result = hits.Length == 0 ? "NotFound" : "OK";
            }
            int page = Math.Max(1, int.TryParse(pageNumber, out int pn) ? pn : 1), size = Math.Max(1, int.TryParse(pageSize, out int ps) ? ps : 10);
            return new JObject
            {
                ["result"] = result,
                ["totalCount"] = hits.Length,
                ["objects"] = new JArray(hits.Skip((page - 1) * size).Take(size).Select(Public)),
            };
        }

        private static string Normalize(string postalCode) => (postalCode ?? "").Replace(" ", "").ToUpperInvariant();

        private static JToken ById(JArray list, string id) => list.FirstOrDefault(x => (string)x["id"] == id);

        // The object as the API shows it: without the stand-in's own link to its pand.
        private static JToken Public(JToken o)
        {
            if (o == null) return null;
            var copy = (JObject)o.DeepClone();
            copy.Remove("pandId");
            return copy;
        }

        private static void Reply(HttpListenerContext ctx, int status, JToken body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(body == null ? "" : body.ToString(Formatting.None));
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}

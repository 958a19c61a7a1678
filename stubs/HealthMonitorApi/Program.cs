// Stand-in for the HealthMonitor Web API (see ABOUT.md): the routes that 004's WebAPIController
// calls, on 127.0.0.1 only, port from the first argument. Products, cloud configs and IdP customers
// come from a data file; servers and product instances it is sent are kept (state.json) and every
// request is recorded (received.jsonl) in its record folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.HealthMonitorApi
{
    internal static class Program
    {
        private static JObject _data;
        private static JArray _servers = new JArray(), _productInstances = new JArray();
        private static string _recordDir;

        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5041;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "hm-data.json");
            _recordDir = args.Length > 2 ? args[2] : Path.Combine(Path.GetTempPath(), "healthmonitor-api");
            _data = JObject.Parse(File.ReadAllText(dataFile));
            Directory.CreateDirectory(_recordDir);
            string state = Path.Combine(_recordDir, "state.json");
            if (File.Exists(state))
            {
                var s = JObject.Parse(File.ReadAllText(state));
                _servers = (JArray)s["servers"];
                _productInstances = (JArray)s["productInstances"];
            }

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"HealthMonitor API stand-in on http://127.0.0.1:{port}/ ({((JArray)_data["products"]).Count} products), record in {_recordDir}");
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
            string path = req.Url.AbsolutePath.TrimEnd('/');
            // bodies of PostAsJsonAsync come chunked; HttpListener decodes them
            string body = req.HasEntityBody ? new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd() : null;
            Record(req, path, body);
            Match m;

            if (req.HttpMethod == "GET" && Is(path, "/api/products"))
                Reply(ctx, 200, _data["products"]);
            else if (req.HttpMethod == "POST" && Is(path, "/api/server"))
                SaveServer(ctx, JObject.Parse(body));
            else if (req.HttpMethod == "GET" && (m = Match(path, @"^/api/server/([0-9a-fA-F-]{36})$")).Success)
            {
                var server = _servers.FirstOrDefault(s => Same(s["Id"], m.Groups[1].Value));
                Reply(ctx, server == null ? 404 : 200, server);
            }
            else if (req.HttpMethod == "POST" && Is(path, "/api/ProductInstance"))
                Reply(ctx, 200, SaveProductInstances(JArray.Parse(body)));
            else if (req.HttpMethod == "POST" && (Is(path, "/api/Counter") || Is(path, "/api/Events")))
                Reply(ctx, 200, new JValue(JArray.Parse(body).Count));
            else if (req.HttpMethod == "GET" && (m = Match(path, @"^/api/CloudConfig/(.+)$")).Success)
                Lookup(ctx, "cloudConfigs", m.Groups[1].Value);
            else if (req.HttpMethod == "GET" && (m = Match(path, @"^/api/idpcustomer/GetCustomerId/(.+)$")).Success)
                Lookup(ctx, "idpCustomers", Uri.UnescapeDataString(m.Groups[1].Value));
            else
                Reply(ctx, 404, new JObject { ["error"] = "no route " + req.HttpMethod + " " + path });
        }

        /// <summary>
        /// A known Id is updated with the fields sent; without an Id the server is found by name
        /// and IP address, else added under a new Id. The stored server is returned.
        /// </summary>
        private static void SaveServer(HttpListenerContext ctx, JObject sent)
        {
            JToken stored;
            if (!IsEmpty(sent["Id"]))
            {
                stored = _servers.FirstOrDefault(s => Same(s["Id"], (string)sent["Id"]));
                if (stored == null) { Reply(ctx, 404, new JObject { ["error"] = "unknown server " + sent["Id"] }); return; }
            }
            else
            {
                stored = _servers.FirstOrDefault(s => (string)s["Description"] == (string)sent["Description"] && (string)s["PrivateIpAddress"] == (string)sent["PrivateIpAddress"]);
                if (stored == null)
                {
                    stored = new JObject { ["Id"] = Guid.NewGuid().ToString(), ["CustomerId"] = Guid.Empty.ToString() };
                    _servers.Add(stored);
                }
            }
            foreach (var p in sent.Properties())
                if (p.Name != "Id" && !IsEmpty(p.Value))
                    stored[p.Name] = p.Value;
            SaveState();
            Reply(ctx, 200, stored);
        }

        /// <summary>
        /// One instance per server and product, one component instance per component and name; each
        /// keeps the Id it was first given. Returns what was sent, with the Ids filled in.
        /// </summary>
        private static JArray SaveProductInstances(JArray sent)
        {
            foreach (JObject pi in sent.Cast<JObject>())
            {
                var old = _productInstances.FirstOrDefault(x => Same(x["ServerId"], (string)pi["ServerId"]) && Same(x["ProductId"], (string)pi["ProductId"]));
                pi["Id"] = old?["Id"] ?? Guid.NewGuid().ToString();
                foreach (JObject ci in (pi["ComponentInstances"] as JArray ?? new JArray()).Cast<JObject>())
                {
                    var oldCi = (old?["ComponentInstances"] as JArray)?.FirstOrDefault(x => Same(x["ComponentId"], (string)ci["ComponentId"]) && (string)x["Name"] == (string)ci["Name"]);
                    ci["Id"] = oldCi?["Id"] ?? Guid.NewGuid().ToString();
                    ci["ProductInstanceId"] = pi["Id"];
                }
                if (old != null)
                    _productInstances.Remove(old);
                _productInstances.Add(pi.DeepClone());
            }
            SaveState();
            return sent;
        }

        private static void Lookup(HttpListenerContext ctx, string table, string key)
        {
            var value = _data[table]?[key];
            Reply(ctx, value == null ? 404 : 200, value);
        }

        private static void Record(HttpListenerRequest req, string path, string body)
        {
            var line = new JObject
            {
                ["time"] = DateTime.UtcNow.ToString("o"),
                ["method"] = req.HttpMethod,
                ["path"] = path,
                ["serverId"] = req.Headers["ServerId"],
                ["chunked"] = string.Equals(req.Headers["Transfer-Encoding"], "chunked", StringComparison.OrdinalIgnoreCase),
                ["body"] = body == null ? null : JToken.Parse(body)
            };
            File.AppendAllText(Path.Combine(_recordDir, "received.jsonl"), line.ToString(Formatting.None) + "\n");
        }

        private static void SaveState()
        {
            var state = new JObject { ["servers"] = _servers, ["productInstances"] = _productInstances };
            File.WriteAllText(Path.Combine(_recordDir, "state.json"), state.ToString());
        }

        private static bool Is(string path, string route) => string.Equals(path, route, StringComparison.OrdinalIgnoreCase);
        private static Match Match(string path, string pattern) => Regex.Match(path, pattern, RegexOptions.IgnoreCase);
        private static bool Same(JToken a, string b) => Guid.TryParse((string)a, out Guid x) && Guid.TryParse(b, out Guid y) && x == y;
        private static bool IsEmpty(JToken t) => t == null || t.Type == JTokenType.Null || (string)t == "" || (Guid.TryParse((string)t, out Guid g) && g == Guid.Empty);

        private static void Reply(HttpListenerContext ctx, int status, JToken body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(body == null ? "" : body.ToString(Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}

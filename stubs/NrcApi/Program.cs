// Stand-in for the ZGW notification API (NRC) and its token service (see ABOUT.md). 127.0.0.1 only,
// port from the first argument.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs.NrcApi
{
    internal static class Program
    {
        private static readonly Dictionary<string, DateTime> s_tokens = new Dictionary<string, DateTime>();
        private static readonly List<JObject> s_channels = new List<JObject>();
        private static JObject s_data;
        private static string s_recordFile;
        private static int s_port;

        private static int Main(string[] args)
        {
            s_port = args.Length > 0 ? int.Parse(args[0]) : 5051;
            s_recordFile = args.Length > 1 ? args[1] : "/tmp/nrcapi-notifications.jsonl";
            string dataFile = args.Length > 2 ? args[2] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "nrc-data.json");
            s_data = JObject.Parse(File.ReadAllText(dataFile));

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{s_port}/");
            listener.Start();
            Console.WriteLine($"NRC stand-in on http://127.0.0.1:{s_port}/ recording to {s_recordFile}");
            while (true)
            {
                var ctx = listener.GetContext();
                int status;
                JToken body;
                // Any thrown error, including a body that is not valid JSON, becomes a 500 with
                // the exception message as detail; the NRC answers malformed JSON with 400.
                try { status = Handle(ctx.Request, out body); }
                catch (Exception e) { status = 500; body = Error(e.Message); }
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        private static int Handle(HttpListenerRequest req, out JToken body)
        {
            string path = req.Url.AbsolutePath.TrimEnd('/');
            string text = new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd();
            if (req.HttpMethod == "POST" && path == "/token")
                return Token(text, out body);

            if (!Authorised(req.Headers["Authorization"])) { body = Error("no valid bearer token"); return 401; }
            if (req.HttpMethod == "GET" && path == "/api/v1/kanaal")
            {
                string naam = req.QueryString["naam"];
                body = new JArray(s_channels.Where(c => naam == null || (string)c["naam"] == naam));
                return 200;
            }
            if (req.HttpMethod == "POST" && path == "/api/v1/kanaal")
            {
                var kanaal = JObject.Parse(text);
                string naam = (string)kanaal["naam"];
                if (string.IsNullOrEmpty(naam)) { body = Error("naam is required"); return 400; }
                if (s_channels.Any(c => (string)c["naam"] == naam)) { body = Error("a channel named " + naam + " exists"); return 400; }
                var created = new JObject
                {
                    ["url"] = $"http://127.0.0.1:{s_port}/api/v1/kanaal/{Guid.NewGuid()}",
                    ["naam"] = naam,
                    ["documentatieLink"] = "",
                    ["filters"] = kanaal["filters"] ?? new JArray()
                };
                s_channels.Add(created);
                body = created;
                return 201;
            }
            if (req.HttpMethod == "POST" && path == "/api/v1/notificaties")
            {
                var message = JObject.Parse(text);
                foreach (string field in new[] { "kanaal", "hoofdObject", "resource", "resourceUrl", "actie", "aanmaakdatum" })
                    if (string.IsNullOrEmpty((string)message[field])) { body = Error(field + " is required"); return 400; }
                if (!s_channels.Any(c => (string)c["naam"] == (string)message["kanaal"])) { body = Error("unknown kanaal " + message["kanaal"]); return 400; }
                // The message is only appended as one JSON line to the record file; the NRC
                // instead sends each notification on to the channel's subscribers.
                lock (s_recordFile)
                    File.AppendAllText(s_recordFile, message.ToString(Formatting.None) + "\n");
                body = message;
                return 201;
            }
            body = Error("no such route");
            return 404;
        }

        private static int Token(string form, out JToken body)
        {
            var values = System.Web.HttpUtility.ParseQueryString(form);
            bool known = s_data["clients"].Any(c => (string)c["clientId"] == values["client_id"] && (string)c["secret"] == values["client_secret"]);
            if (values["grant_type"] != "client_credentials" || !known) { body = new JObject { ["error"] = "invalid_client" }; return 401; }
            string token = Guid.NewGuid().ToString("N");
            lock (s_tokens)
                s_tokens[token] = DateTime.UtcNow.AddSeconds(300);
            body = new JObject { ["access_token"] = token, ["token_type"] = "Bearer", ["expires_in"] = 300 };
            return 200;
        }

        private static bool Authorised(string header)
        {
            if (header == null || !header.StartsWith("Bearer ")) return false;
            lock (s_tokens)
                return s_tokens.TryGetValue(header.Substring(7), out DateTime until) && until > DateTime.UtcNow;
        }

        private static JObject Error(string text) => new JObject { ["detail"] = text };
    }
}

// Exchange stand-in (see ../ABOUT.md): serves a mailbox folder of .eml files over the routes that
// the EWS stand-in library calls, and issues and checks the tokens. 127.0.0.1 only.
//   mono ExchangeStandIn.exe [port=5061] [mailbox folder=/tmp/dorneno-mailbox]
//   POST /token?user=U&audience=A[&name=N]  -> a token for U meant for A (signed with this run's key)
//   POST /validate (body: token)            -> 200 when this server issued it and it has not expired
//   GET  /EWS/Exchange.asmx?item=ID         -> <mailbox>/ID.eml           (Bearer token of this server)
//   GET  /EWS/Exchange.asmx?attachment=ID/NAME -> <mailbox>/ID.attachments/NAME; headers
//        X-Attachment-Name, X-Attachment-Kind (item for .eml, file otherwise)
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs.Exchange
{
    internal static class Program
    {
        private static readonly byte[] s_Key = Guid.NewGuid().ToByteArray();
        private static string s_Base;
        private static string s_Mailbox;

        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5061;
            s_Mailbox = Path.GetFullPath(args.Length > 1 ? args[1] : "/tmp/dorneno-mailbox");
            Directory.CreateDirectory(s_Mailbox);
            s_Base = $"http://127.0.0.1:{port}";
            var listener = new HttpListener();
            listener.Prefixes.Add(s_Base + "/");
            listener.Start();
            Console.WriteLine($"Exchange stand-in on {s_Base}/EWS/Exchange.asmx, mailbox {s_Mailbox}");
            while (true)
            {
                var ctx = listener.GetContext();
                try
                {
                int status;
                byte[] body;
                try { status = Handle(ctx.Request, ctx.Response, out body); }
                catch (Exception e) { status = 500; body = Encoding.UTF8.GetBytes(e.Message); }
                Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.PathAndQuery} -> {status}");
                ctx.Response.StatusCode = status;
                ctx.Response.ContentLength64 = body.Length;
                ctx.Response.OutputStream.Write(body, 0, body.Length);
                ctx.Response.Close();
                }
                catch (Exception e) { Console.WriteLine("answer not sent: " + e.Message); }   // e.g. the listener answered the request itself
            }
        }

        private static int Handle(HttpListenerRequest req, HttpListenerResponse resp, out byte[] body)
        {
            string path = req.Url.AbsolutePath.TrimEnd('/');
            if (req.HttpMethod == "POST" && path == "/token")
            {
                string user = req.QueryString["user"], audience = req.QueryString["audience"];
                if (string.IsNullOrEmpty(user) || string.IsNullOrEmpty(audience)) return Text("user and audience are needed", 400, out body);
                var payload = new JObject
                {
                    ["aud"] = audience,
                    ["iss"] = s_Base,
                    ["exp"] = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds(),
                    ["appctx"] = new JObject { ["msexchuid"] = user, ["displayname"] = req.QueryString["name"] ?? user, ["amurl"] = s_Base + "/validate", ["appname"] = "Dorneno add-in" },
                };
                string p = B64(Encoding.UTF8.GetBytes(payload.ToString(Newtonsoft.Json.Formatting.None)));
                // This stub's token has two parts, payload.signature, where the signature is an
                // HMAC-SHA256 under a key drawn at random for each run. Exchange's identity tokens
                // differ: they are three-part JWTs (header, payload, signature) signed with RS256
                // by Exchange's certificate.
                return Text(p + "." + Sign(p), 200, out body);
            }
            if (req.HttpMethod == "POST" && path == "/validate")
            {
                string token = new StreamReader(req.InputStream).ReadToEnd().Trim();
                return Valid(token, null) ? Text("valid", 200, out body) : Text("not a token of this server", 401, out body);
            }
            // Real EWS takes SOAP XML requests posted to this path. This stub instead answers GET
            // requests that carry an item or attachment query, and it returns the stored .eml or
            // attachment bytes as they are.
            if (req.HttpMethod == "GET" && path.Equals("/EWS/Exchange.asmx", StringComparison.OrdinalIgnoreCase))
            {
                string auth = req.Headers["Authorization"] ?? "";
                if (!auth.StartsWith("Bearer ") || !Valid(auth.Substring(7).Trim(), s_Base + "/EWS/Exchange.asmx"))
                    return Text("no valid token for this server's EWS", 401, out body);
                string item = req.QueryString["item"], attachment = req.QueryString["attachment"];
                if (item != null)
                {
                    if (!SafeName(item)) return Text("bad id", 400, out body);
                    string file = Path.Combine(s_Mailbox, item + ".eml");
                    if (!File.Exists(file)) return Text("no such item", 404, out body);
                    body = File.ReadAllBytes(file);
                    return 200;
                }
                if (attachment != null)
                {
                    int slash = attachment.IndexOf('/');
                    if (slash < 0 || !SafeName(attachment.Substring(0, slash)) || !SafeName(attachment.Substring(slash + 1))) return Text("bad id", 400, out body);
                    string name = attachment.Substring(slash + 1);
                    string file = Path.Combine(s_Mailbox, attachment.Substring(0, slash) + ".attachments", name);
                    if (!File.Exists(file)) return Text("no such attachment", 404, out body);
                    resp.Headers["X-Attachment-Name"] = Uri.EscapeDataString(name);
                    resp.Headers["X-Attachment-Kind"] = name.EndsWith(".eml", StringComparison.OrdinalIgnoreCase) ? "item" : "file";
                    body = File.ReadAllBytes(file);
                    return 200;
                }
            }
            return Text("no such route", 404, out body);
        }

        private static bool SafeName(string s) => s.Length > 0 && s.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && s != "." && s != ".." && !s.Contains("/") && !s.Contains("\\");

        private static bool Valid(string token, string audience)
        {
            string[] parts = token.Split('.');
            if (parts.Length != 2 || Sign(parts[0]) != parts[1]) return false;
            var s = parts[0].Replace('-', '+').Replace('_', '/');
            var payload = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='))));
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > (long)payload["exp"]) return false;
            return audience == null || string.Equals((string)payload["aud"], audience, StringComparison.OrdinalIgnoreCase);
        }

        private static string Sign(string data)
        {
            using (var h = new HMACSHA256(s_Key)) return B64(h.ComputeHash(Encoding.ASCII.GetBytes(data)));
        }

        private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static int Text(string text, int status, out byte[] body)
        {
            body = Encoding.UTF8.GetBytes(text);
            return status;
        }
    }
}

// Stand-in for the Post API (see ABOUT.md): queue credentials per tenant from post-data.json, the
// account key encrypted for the caller's API key. 127.0.0.1 only, port from the first argument.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using BAG.Shared;
using Dorneno.Post.Messaging;
using Newtonsoft.Json.Linq;

namespace Stubs.PostApi
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5036;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "post-data.json");
            var data = JObject.Parse(File.ReadAllText(dataFile));

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Post API stand-in on http://127.0.0.1:{port}/");
            while (true)
            {
                var ctx = listener.GetContext();
                int status;
                JObject body;
                try { status = Handle(data, ctx.Request, out body); }
                catch (Exception e) { status = 500; body = new JObject { ["error"] = e.Message }; }
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                var bytes = Encoding.UTF8.GetBytes(body.ToString());
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
        }

        private static int Handle(JObject data, HttpListenerRequest req, out JObject body)
        {
            var m = Regex.Match(req.Url.AbsolutePath, @"^/api/tenants/([0-9a-fA-F-]{36})/queue-credentials/?$");
            if (req.HttpMethod != "GET" || !m.Success) { body = Error("no such route"); return 404; }
            var tenantId = Guid.Parse(m.Groups[1].Value);

            string apiKey = req.Headers["X-Api-Key"];
            var client = data["clients"].FirstOrDefault(c => (string)c["apiKey"] == apiKey);
            if (string.IsNullOrEmpty(apiKey) || client == null) { body = Error("unknown API key"); return 401; }

            var tenant = data["tenants"].FirstOrDefault(t => Guid.Parse((string)t["tenantId"]) == tenantId);
            if (tenant == null) { body = Error("unknown tenant"); return 404; }
            if (!client["tenants"].Any(t => Guid.Parse((string)t) == tenantId)) { body = Error("API key may not read this tenant"); return 403; }

            // The envelope QueueCredentialsCrypto.TryDecryptAccountKey takes apart: 22 URL-safe IV
            // characters, then the URL-safe ciphertext.
            string cipher = Cryptography.Encrypt((string)tenant["accountKey"], QueueCredentialsCrypto.DeriveTokenFromApiKey(apiKey), out string iv);
            body = new JObject
            {
                ["AccountName"] = tenant["accountName"],
                ["EncryptedAccountKey"] = UrlHelper.ToUrlSafe(iv) + UrlHelper.ToUrlSafe(cipher),
                ["EndpointSuffix"] = tenant["endpointSuffix"],
                ["ExpiresOnUtc"] = DateTimeOffset.UtcNow.AddMinutes((int)tenant["validMinutes"]),
            };
            return 200;
        }

        private static JObject Error(string text) => new JObject { ["error"] = text };
    }
}

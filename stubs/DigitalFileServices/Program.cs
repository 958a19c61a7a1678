// Stand-in for the two services that take a case's files: anonymization, and sending documents digitally to the
// case's addresses (see ABOUT.md). 127.0.0.1 only.
//   mono DigitalFileServices.exe [anonymization port=5062] [send port=5063] [records root=/tmp]
//   POST /api/anonymization {"mainItemKey", ..., "files": [{"fileKey", "name", "content" (base64)}]}
//   POST /api/send {"mainItemKey", "addresses", ..., "files": [...]}
//     -> 200 {"transactionId": "<guid>"}; the request is recorded as <root>/dorneno-anonymization|senddigitally/<guid>/
//        request.json (contents left out) with the files beside it; 400 when something needed is missing.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs.DigitalFileServices
{
    internal static class Program
    {
        private class Service
        {
            public string Route, Records;
            public string[] Needed;
        }

        private static int Main(string[] args)
        {
            int anonymizationPort = args.Length > 0 ? int.Parse(args[0]) : 5062;
            int sendPort = args.Length > 1 ? int.Parse(args[1]) : 5063;
            string root = Path.GetFullPath(args.Length > 2 ? args[2] : "/tmp");
            var services = new[]
            {
                new Service { Route = "/api/anonymization", Records = Path.Combine(root, "dorneno-anonymization"), Needed = new[] { "mainItemKey", "files" } },
                new Service { Route = "/api/send", Records = Path.Combine(root, "dorneno-senddigitally"), Needed = new[] { "mainItemKey", "files", "addresses" } },
            };
            foreach (var service in services)
                Directory.CreateDirectory(service.Records);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{anonymizationPort}/");
            listener.Prefixes.Add($"http://127.0.0.1:{sendPort}/");
            listener.Start();
            Console.WriteLine($"Anonymization stand-in on http://127.0.0.1:{anonymizationPort}/api/anonymization, sending on http://127.0.0.1:{sendPort}/api/send, records under {root}");
            while (true)
            {
                var ctx = listener.GetContext();
                try
                {
                int status;
                JObject body;
                try { status = Handle(services, ctx.Request, out body); }
                catch (Exception e) { status = 400; body = new JObject { ["error"] = e.Message }; }
                Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath} -> {status} {body.ToString(Newtonsoft.Json.Formatting.None)}");
                var bytes = Encoding.UTF8.GetBytes(body.ToString());
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
                }
                catch (Exception e) { Console.WriteLine("answer not sent: " + e.Message); }   // e.g. the listener answered the request itself
            }
        }

        private static int Handle(Service[] services, HttpListenerRequest req, out JObject body)
        {
            Service service = services.FirstOrDefault(s => s.Route == req.Url.AbsolutePath.TrimEnd('/'));
            if (req.HttpMethod != "POST" || service == null)
            {
                body = new JObject { ["error"] = "no such route" };
                return 404;
            }
            JObject request = JObject.Parse(new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd());
            foreach (string name in service.Needed)
                if (request[name] == null || !request[name].HasValues && string.IsNullOrEmpty((string)request[name]))
                    throw new ArgumentException(name + " is missing");
            Guid transaction = Guid.NewGuid();
            string folder = Path.Combine(service.Records, transaction.ToString());
            Directory.CreateDirectory(folder);
            foreach (JObject file in request["files"].Cast<JObject>())
            {
                string name = Path.GetFileName((string)file["name"] ?? "");
                if (name.Length == 0) throw new ArgumentException("a file without name");
                File.WriteAllBytes(Path.Combine(folder, name), Convert.FromBase64String((string)file["content"] ?? ""));
                file.Remove("content");
            }
            request["transactionId"] = transaction.ToString();
            request["received"] = DateTime.Now.ToString("s");
            File.WriteAllText(Path.Combine(folder, "request.json"), request.ToString());
            body = new JObject { ["transactionId"] = transaction.ToString() };
            return 200;
        }
    }
}

// Stand-in for the anonymization service: it takes a case's files (and the remarks) to make anonymized copies (see ABOUT.md). 127.0.0.1 only.
//   mono AnonymizationService.exe [port=5062] [records folder=/tmp/dorneno-anonymization]
//   POST /api/anonymization {"mainItemKey", ..., "files": [{"fileKey", "name", "content" (base64)}]}
//     -> 200 {"transactionId": "<guid>"}; the request is recorded as <records>/<guid>/request.json
//        (contents left out) with the files beside it; 400 when something needed is missing.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs.AnonymizationService
{
    internal static class Program
    {
        private static readonly string[] Needed = { "mainItemKey", "files" };

        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5062;
            string records = Path.GetFullPath(args.Length > 1 ? args[1] : "/tmp/dorneno-anonymization");
            Directory.CreateDirectory(records);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Anonymization stand-in on http://127.0.0.1:{port}/api/anonymization, records in {records}");
            while (true)
            {
                var ctx = listener.GetContext();
                try
                {
                int status;
                JObject body;
                try { status = Handle(records, ctx.Request, out body); }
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

        private static int Handle(string records, HttpListenerRequest req, out JObject body)
        {
            if (req.HttpMethod != "POST" || req.Url.AbsolutePath.TrimEnd('/') != "/api/anonymization")
            {
                body = new JObject { ["error"] = "no such route" };
                return 404;
            }
            JObject request = JObject.Parse(new StreamReader(req.InputStream, Encoding.UTF8).ReadToEnd());
            foreach (string name in Needed)
                if (request[name] == null || !request[name].HasValues && string.IsNullOrEmpty((string)request[name]))
                    throw new ArgumentException(name + " is missing");
            Guid transaction = Guid.NewGuid();
            string folder = Path.Combine(records, transaction.ToString());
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

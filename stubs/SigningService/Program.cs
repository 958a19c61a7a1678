// Stand-in for the signing service (see ABOUT.md): transactions, documents, signed PDFs and audit
// logs from a data folder. 127.0.0.1 only; port and folder from the arguments.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Stubs.SigningService
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5046;
            string data = args.Length > 1 ? args[1] : "/tmp/signingservice";
            Directory.CreateDirectory(data);
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"Signing service stand-in on http://127.0.0.1:{port}/, data in {data}");
            while (true)
            {
                var ctx = listener.GetContext();
                try
                {
                    Answer(ctx, data);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex);
                    Send(ctx, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
                }
            }
        }

        private static void Answer(HttpListenerContext ctx, string data)
        {
            string[] seg = ctx.Request.Url.AbsolutePath.Trim('/').Split('/');
            Console.WriteLine($"{ctx.Request.HttpMethod} {ctx.Request.Url.AbsolutePath}");
            Guid c, t = Guid.Empty, d = Guid.Empty;
            if (ctx.Request.HttpMethod != "GET" || seg.Length < 3 || seg[0] != "customers" || !Guid.TryParse(seg[1], out c)
                || (seg.Length >= 4 && !Guid.TryParse(seg[3], out t)) || (seg.Length >= 6 && !Guid.TryParse(seg[5], out d)))
            {
                Send(ctx, 404, null, null);
                return;
            }
            string customer = Path.Combine(data, c.ToString());
            string transaction = Path.Combine(customer, t.ToString());
            string route = seg.Length == 3 ? seg[2] : seg.Length == 4 && seg[2] == "transactions" ? "transaction"
                : seg.Length == 6 && seg[4] == "documents" ? "document" : seg.Length == 7 && seg[4] == "documents" ? seg[6] : "";
            switch (route)
            {
                case "status":
                    SendFile(ctx, Path.Combine(customer, "status.json"), "application/json");
                    break;
                case "transaction":
                    SendFile(ctx, Path.Combine(transaction, "transaction.json"), "application/json");
                    break;
                case "document":
                    string file = Path.Combine(transaction, "transaction.json");
                    JToken doc = File.Exists(file) ? ((JArray)JObject.Parse(File.ReadAllText(file))["Documents"] ?? new JArray())
                        .FirstOrDefault(x => Guid.TryParse((string)x["Id"], out Guid id) && id == d) : null;
                    if (doc == null)
                        Send(ctx, 404, null, null);
                    else
                        Send(ctx, 200, "application/json", Encoding.UTF8.GetBytes(doc.ToString()));
                    break;
                case "file":
                    SendFile(ctx, Path.Combine(transaction, d + ".pdf"), "application/pdf");
                    break;
                case "auditlog":
                    SendFile(ctx, Path.Combine(transaction, d + "-audit.pdf"), "application/pdf");
                    break;
                default:
                    Send(ctx, 404, null, null);
                    break;
            }
        }

        private static void SendFile(HttpListenerContext ctx, string path, string type)
        {
            if (File.Exists(path))
                Send(ctx, 200, type, File.ReadAllBytes(path));
            else
                Send(ctx, 404, null, null);
        }

        private static void Send(HttpListenerContext ctx, int status, string type, byte[] body)
        {
            ctx.Response.StatusCode = status;
            if (type != null)
                ctx.Response.ContentType = type;
            body = body ?? new byte[0];
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}

// Stand-in for the ZTC catalogue SOAP service (see ABOUT.md): answers GetLastStatusInfo and GetResultInfo
// from ztc-data.xml, on 127.0.0.1 only, port from the first argument.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace Stubs.ZtcService
{
    internal static class Program
    {
        private const string Tempuri = "http://tempuri.org/";
        private static XmlDocument _data;

        private static int Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 5071;
            string dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ztc-data.xml");
            _data = new XmlDocument();
            _data.Load(dataFile);

            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            Console.WriteLine($"ZTC service stand-in on http://127.0.0.1:{port}/ZtcService.svc ({_data.SelectNodes("/ztc/CaseType").Count} case types, {_data.SelectNodes("/ztc/Result").Count} results)");
            while (true)
            {
                var ctx = listener.GetContext();
                try { Handle(ctx); }
                catch (Exception e) { Fault(ctx, "s:Receiver", e.Message); }
            }
        }

        private static void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            if (req.HttpMethod != "POST" || !req.Url.AbsolutePath.EndsWith("/ZtcService.svc", StringComparison.OrdinalIgnoreCase))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                return;
            }
            var envelope = new XmlDocument();
            using (var sr = new StreamReader(req.InputStream, Encoding.UTF8))
                envelope.LoadXml(sr.ReadToEnd());
            XmlElement call = envelope.DocumentElement?.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == "Body")?.ChildNodes.OfType<XmlElement>().FirstOrDefault();
            if (call == null || call.NamespaceURI != Tempuri)
            {
                Fault(ctx, "s:Sender", "No operation in the SOAP body");
                return;
            }
            // The operation is read from the first element of the SOAP body; the SOAPAction
            // header, which the WCF client sets from each operation's Action, is not looked at.
            string op = call.LocalName;
            string Arg(string name) => call.ChildNodes.OfType<XmlElement>().FirstOrDefault(e => e.LocalName == name)?.InnerText.Trim() ?? "";
            Console.WriteLine($"{DateTime.Now:HH:mm:ss} {op} customer={Arg("customerId")} id={Arg("caseTypeVersionId")}{Arg("resultId")} format={Arg("format")}");

            if (op != "GetLastStatusInfo" && op != "GetResultInfo")
            {
                Fault(ctx, "s:Sender", "Unknown operation " + op);
                return;
            }
            if (!Guid.TryParse(Arg("customerId"), out Guid customer) || !_data.SelectNodes("/ztc/Customer").OfType<XmlElement>().Any(c => Same(c.GetAttribute("Id"), customer)))
            {
                Fault(ctx, "s:Sender", "Unknown customer " + Arg("customerId"));
                return;
            }
            if (Arg("format") != "GaltaNia")
            {
                Fault(ctx, "s:Sender", "Publication format not supported: " + Arg("format"));
                return;
            }

            string answer = "";
            if (op == "GetLastStatusInfo" && Guid.TryParse(Arg("caseTypeVersionId"), out Guid version))
            {
                XmlElement caseType = _data.SelectNodes("/ztc/CaseType").OfType<XmlElement>().FirstOrDefault(c => Same(c.GetAttribute("VersionId"), version));
                if (caseType != null)
                    answer = "<xmldata>" + caseType.OuterXml + "</xmldata>";
            }
            else if (op == "GetResultInfo" && Guid.TryParse(Arg("resultId"), out Guid resultId))
            {
                XmlElement result = _data.SelectNodes("/ztc/Result").OfType<XmlElement>().FirstOrDefault(r => Same(r.GetAttribute("Id"), resultId));
                if (result != null)
                    answer = result.OuterXml;
            }
            Reply(ctx, 200, $"<{op}Response xmlns=\"{Tempuri}\"><{op}Result>{Escape(answer)}</{op}Result></{op}Response>");
        }

        private static bool Same(string s, Guid g) => Guid.TryParse(s, out Guid v) && v == g;

        private static string Escape(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

        private static void Fault(HttpListenerContext ctx, string code, string reason)
        {
            Console.WriteLine("  fault: " + reason);
            Reply(ctx, 500, $"<s:Fault><faultcode>{(code == "s:Sender" ? "s:Client" : "s:Server")}</faultcode><faultstring xml:lang=\"en-US\">{Escape(reason)}</faultstring></s:Fault>");
        }

        private static void Reply(HttpListenerContext ctx, int status, string body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes("<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" + body + "</s:Body></s:Envelope>");
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "text/xml; charset=utf-8";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }
    }
}

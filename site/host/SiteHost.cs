using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace Dorneno.Site.Host
{
	/// <summary>
	/// DornenoSiteHost.exe [port] [site folder]: serves the ASP.NET site on 127.0.0.1 (port: argument,
	/// else DORNENO_SITE_PORT, else 5044). The listener passes each request to the site's app domain
	/// and sends back what ASP.NET wrote.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			// The argument comes first, then DORNENO_SITE_PORT, then 5044.
			string sPort = args.Length > 0 ? args[0] : (Environment.GetEnvironmentVariable("DORNENO_SITE_PORT") ?? "5044");
			string sRoot = Path.GetFullPath(args.Length > 1 ? args[1] : Directory.GetCurrentDirectory());
			// Bridge is created inside the new app domain, so its assembly must be loadable from
			// the site folder. The value returned here is a proxy.
			Bridge bridge = (Bridge)ApplicationHost.CreateApplicationHost(typeof(Bridge), "/", sRoot);
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + sPort + "/");
			listener.Start();
			Console.WriteLine("Serving " + sRoot + " on http://127.0.0.1:" + sPort + "/");
			// The loop never ends, so Main never returns a value.
			while (true)
			{
				HttpListenerContext ctx = listener.GetContext();
				// ctx is declared inside the loop, so each queued callback captures its own
				// request.
				ThreadPool.QueueUserWorkItem(_ => Serve(bridge, ctx));
			}
		}

		private static void Serve(Bridge bridge, HttpListenerContext ctx)
		{
			try
			{
				HttpListenerRequest req = ctx.Request;
				byte[] body;
				using (MemoryStream ms = new MemoryStream())
				{
					// The body is read in full because WorkerRequest reports it as entirely
					// preloaded.
					req.InputStream.CopyTo(ms);
					body = ms.ToArray();
				}
				// A flat array of name, value, name, value. A header with several values arrives
				// as one comma-joined string from the indexer.
				List<string> headers = new List<string>();
				foreach (string sName in req.Headers.AllKeys)
				{
					headers.Add(sName);
					headers.Add(req.Headers[sName]);
				}
				string sRaw = req.RawUrl;
				// The split is at the first '?'. "/a.aspx?x=1&y=2" gives the path "/a.aspx" and
				// the query "x=1&y=2", and a URL without '?' gets an empty query.
				int iQuery = sRaw.IndexOf('?');
				Reply reply = bridge.Process(req.HttpMethod, iQuery < 0 ? sRaw : sRaw.Substring(0, iQuery), iQuery < 0 ? "" : sRaw.Substring(iQuery + 1),
					"HTTP/" + req.ProtocolVersion, headers.ToArray(), body, req.RemoteEndPoint.Address.ToString(), req.LocalEndPoint.Port);
				HttpListenerResponse resp = ctx.Response;
				resp.StatusCode = reply.Status;
				// The check on i + 1 skips a trailing name that has no value.
				for (int i = 0; i + 1 < reply.Headers.Count; i += 2)
				{
					string sName = reply.Headers[i];
					// The listener sets these headers itself from ContentLength64 below, so they
					// are not copied.
					if (string.Equals(sName, "Content-Length", StringComparison.OrdinalIgnoreCase) || string.Equals(sName, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase))
						continue;
					// The listener takes Content-Type and Location through its own properties, not
					// through Headers.
					if (string.Equals(sName, "Content-Type", StringComparison.OrdinalIgnoreCase))
						resp.ContentType = reply.Headers[i + 1];
					else if (string.Equals(sName, "Location", StringComparison.OrdinalIgnoreCase))
						resp.RedirectLocation = reply.Headers[i + 1];
					else
						resp.Headers.Add(sName, reply.Headers[i + 1]);
				}
				// The length must be set before the body is written.
				resp.ContentLength64 = reply.Body.Length;
				resp.OutputStream.Write(reply.Body, 0, reply.Body.Length);
				resp.Close();
			}
			catch (Exception exc)
			{
				// Errors are logged, and then a 500 is attempted. That attempt can fail when the
				// response was already sent, which is why it has its own empty catch.
				Console.Error.WriteLine(exc);
				try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { }
			}
		}
	}

	/// <summary>
	/// What ASP.NET answered: status, headers (name, value, …) and body.
	/// </summary>
	[Serializable]
	public class Reply
	{
		/// <summary>
		/// A page that never sends a status is answered with 200.
		/// </summary>
		public int Status = 200;
		public List<string> Headers = new List<string>();
		public byte[] Body = new byte[0];
	}

	/// <summary>
	/// Lives in the site's app domain and runs one request through HttpRuntime.
	/// </summary>
	public class Bridge : MarshalByRefObject
	{
		/// <summary>
		/// A null lease means the proxy never expires. Without it, an idle host's object could be
		/// disconnected and later Process calls would fail.
		/// </summary>
		public override object InitializeLifetimeService() { return null; }

		public Reply Process(string sVerb, string sPath, string sQuery, string sProtocol, string[] headers, byte[] body, string sRemote, int iPort)
		{
			WorkerRequest wr = new WorkerRequest(sVerb, sPath, sQuery, sProtocol, headers, body, sRemote, iPort);
			HttpRuntime.ProcessRequest(wr);
			// After two minutes without EndOfRequest, the Reply is returned as it stands, with the
			// status and headers sent so far and an empty body.
			wr.Done.WaitOne(TimeSpan.FromMinutes(2));
			return wr.Reply;
		}
	}

	/// <summary>
	/// Supplies the request from its fields and collects the response into Reply instead of a
	/// writer.
	/// </summary>
	internal class WorkerRequest : SimpleWorkerRequest
	{
		private readonly string m_sVerb, m_sPath, m_sQuery, m_sProtocol, m_sRemote;
		private readonly string[] m_Headers;
		private readonly byte[] m_Body;
		private readonly int m_iPort;
		private readonly MemoryStream m_Out = new MemoryStream();
		public readonly Reply Reply = new Reply();
		public readonly ManualResetEvent Done = new ManualResetEvent(false);

		public WorkerRequest(string sVerb, string sPath, string sQuery, string sProtocol, string[] headers, byte[] body, string sRemote, int iPort)
			: base(sPath.TrimStart('/'), sQuery, TextWriter.Null)
		{
			m_sVerb = sVerb; m_sPath = sPath; m_sQuery = sQuery; m_sProtocol = sProtocol;
			m_Headers = headers; m_Body = body; m_sRemote = sRemote; m_iPort = iPort;
		}

		public override string GetHttpVerbName() { return m_sVerb; }
		public override string GetHttpVersion() { return m_sProtocol; }
		public override string GetUriPath() { return m_sPath; }
		public override string GetFilePath() { return m_sPath; }
		public override string GetPathInfo() { return ""; }
		public override string GetQueryString() { return m_sQuery; }
		/// <summary>
		/// The raw URL is rebuilt, with '?' only when there is a query.
		/// </summary>
		public override string GetRawUrl() { return m_sQuery.Length > 0 ? m_sPath + "?" + m_sQuery : m_sPath; }
		public override string GetRemoteAddress() { return m_sRemote; }
		public override string GetLocalAddress() { return "127.0.0.1"; }
		public override int GetLocalPort() { return m_iPort; }
		public override string GetServerName() { return "127.0.0.1"; }
		public override byte[] GetPreloadedEntityBody() { return m_Body; }
		public override bool IsEntireEntityBodyIsPreloaded() { return true; }

		/// <summary>
		/// The known header's index is turned into its name and then looked up in the flat array.
		/// </summary>
		public override string GetKnownRequestHeader(int index)
		{
			return Header(GetKnownRequestHeaderName(index));
		}

		public override string GetUnknownRequestHeader(string name)
		{
			return Header(name);
		}

		/// <summary>
		/// Returns only the headers whose names are not known headers, as name, value pairs.
		/// </summary>
		public override string[][] GetUnknownRequestHeaders()
		{
			List<string[]> lst = new List<string[]>();
			for (int i = 0; i + 1 < m_Headers.Length; i += 2)
				if (GetKnownRequestHeaderIndex(m_Headers[i]) < 0)
					lst.Add(new[] { m_Headers[i], m_Headers[i + 1] });
			return lst.ToArray();
		}

		/// <summary>
		/// Compares names case-insensitively and returns the first match, or null when there is
		/// none.
		/// </summary>
		private string Header(string sName)
		{
			for (int i = 0; i + 1 < m_Headers.Length; i += 2)
				if (string.Equals(m_Headers[i], sName, StringComparison.OrdinalIgnoreCase))
					return m_Headers[i + 1];
			return null;
		}

		public override void SendStatus(int statusCode, string statusDescription) { Reply.Status = statusCode; }
		/// <summary>
		/// Appends name then value, the pair layout that Serve reads.
		/// </summary>
		public override void SendKnownResponseHeader(int index, string value) { Reply.Headers.Add(GetKnownResponseHeaderName(index)); Reply.Headers.Add(value); }
		public override void SendUnknownResponseHeader(string name, string value) { Reply.Headers.Add(name); Reply.Headers.Add(value); }
		public override void SendResponseFromMemory(byte[] data, int length) { m_Out.Write(data, 0, length); }
		/// <summary>
		/// Reads up to length bytes from offset and writes only the n bytes actually read.
		/// </summary>
		public override void SendResponseFromFile(string filename, long offset, long length)
		{
			using (FileStream fs = File.OpenRead(filename))
			{
				fs.Seek(offset, SeekOrigin.Begin);
				byte[] buf = new byte[length];
				int n = fs.Read(buf, 0, buf.Length);
				m_Out.Write(buf, 0, n);
			}
		}
		/// <summary>
		/// Nothing is flushed early. The whole response stays in m_Out until EndOfRequest.
		/// </summary>
		public override void FlushResponse(bool finalFlush) { }
		public override void EndOfRequest()
		{
			// Body is set before Done is signalled, so Process sees the full body once its wait
			// ends.
			Reply.Body = m_Out.ToArray();
			Done.Set();
		}
	}
}

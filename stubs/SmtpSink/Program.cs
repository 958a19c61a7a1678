/*
 * Accepts SMTP sessions on the loopback address, one background thread each, and writes each
 * message sent after DATA to a new .eml file in the folder from the second argument, headed by the
 * envelope sender and recipients.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Stubs.SmtpSink
{
	/// <summary>
	/// Stand-in for the SMTP server: accepts mail on 127.0.0.1 and stores each as a .eml file (see ABOUT.md).
	/// </summary>
	internal static class Program
	{
		private static string s_sFolder;
		private static int s_iCount = 0;
		// one byte a character: 8BITMIME mail passes through unchanged
		private static readonly Encoding s_Latin1 = Encoding.GetEncoding(28591);

		private static void Main(string[] args)
		{
			int iPort = (args.Length > 0) ? int.Parse(args[0]) : 2525;
			s_sFolder = (args.Length > 1) ? args[1] : "/tmp/smtpsink";
			Directory.CreateDirectory(s_sFolder);
			TcpListener listener = new TcpListener(IPAddress.Loopback, iPort);
			listener.Start();
			Console.WriteLine("SmtpSink listening on 127.0.0.1:" + iPort + ", mail to " + s_sFolder);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => Serve(client)) { IsBackground = true }.Start();
			}
		}

		private static void Serve(TcpClient client)
		{
			try
			{
				using (client)
				using (NetworkStream ns = client.GetStream())
				using (StreamReader sr = new StreamReader(ns, s_Latin1))
				using (StreamWriter sw = new StreamWriter(ns, s_Latin1) { NewLine = "\r\n", AutoFlush = true })
				{
					sw.WriteLine("220 127.0.0.1 SmtpSink ready");
					string sFrom = null;
					List<string> lstTo = new List<string>();
					string sLine;
					while ((sLine = sr.ReadLine()) != null)
					{
						string sCmd = sLine.Length >= 4 ? sLine.Substring(0, 4).ToUpperInvariant() : sLine.ToUpperInvariant();
						switch (sCmd)
						{
							case "EHLO":
								sw.WriteLine("250-127.0.0.1 greets " + sLine.Substring(4).Trim());
								sw.WriteLine("250-8BITMIME");
								// The SIZE limit advertised here is not checked while DATA is
								// read, unlike a server that enforces it and refuses larger mail.
								sw.WriteLine("250 SIZE 52428800");
								break;
							case "HELO":
								sw.WriteLine("250 127.0.0.1");
								break;
							case "MAIL":
								sFrom = Angle(sLine);
								lstTo.Clear();
								sw.WriteLine("250 OK");
								break;
							case "RCPT":
								if (sFrom == null)
									sw.WriteLine("503 MAIL first");
								else
								{
									lstTo.Add(Angle(sLine));
									sw.WriteLine("250 OK");
								}
								break;
							case "DATA":
								if (sFrom == null || lstTo.Count == 0)
								{
									sw.WriteLine("503 MAIL and RCPT first");
									break;
								}
								sw.WriteLine("354 End data with <CR><LF>.<CR><LF>");
								StringBuilder sb = new StringBuilder();
								string sData;
								while ((sData = sr.ReadLine()) != null && sData != ".")
									sb.Append(sData.StartsWith("..") ? sData.Substring(1) : sData).Append("\r\n");
								string sFile = Store(sFrom, lstTo, sb.ToString());
								sw.WriteLine("250 OK stored " + Path.GetFileName(sFile));
								sFrom = null;
								lstTo.Clear();
								break;
							case "RSET":
								sFrom = null;
								lstTo.Clear();
								sw.WriteLine("250 OK");
								break;
							case "NOOP":
								sw.WriteLine("250 OK");
								break;
							case "QUIT":
								sw.WriteLine("221 Bye");
								return;
							default:
								sw.WriteLine("502 Command not implemented");
								break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				Console.WriteLine("connection ended: " + ex.Message);
			}
		}

		private static string Angle(string sLine)
		{
			int iOpen = sLine.IndexOf('<');
			int iClose = sLine.IndexOf('>', iOpen + 1);
			return (iOpen >= 0 && iClose > iOpen) ? sLine.Substring(iOpen + 1, iClose - iOpen - 1) : sLine.Substring(sLine.IndexOf(':') + 1).Trim();
		}

		private static string Store(string sFrom, List<string> lstTo, string sMessage)
		{
			int n = Interlocked.Increment(ref s_iCount);
			string sFile = Path.Combine(s_sFolder, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "-" + n + ".eml");
			File.WriteAllText(sFile, "X-Sink-Mail-From: " + sFrom + "\r\nX-Sink-Rcpt-To: " + string.Join(", ", lstTo) + "\r\n" + sMessage, s_Latin1);
			Console.WriteLine("received " + sFile + " from=" + sFrom + " to=" + string.Join(",", lstTo) + " bytes=" + sMessage.Length);
			return sFile;
		}
	}
}

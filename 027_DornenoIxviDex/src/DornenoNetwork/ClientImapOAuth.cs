using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using MailKit.Net.Imap;
using MailKit.Security;
using Newtonsoft.Json.Linq;

namespace Dorneno.DornenoNetwork
{
	/// <summary>
	/// A mailbox in Exchange Online: an application token (client credentials of the Azure
	/// application) from the Microsoft identity platform, then IMAP with XOAUTH2 on Exchange
	/// Online's IMAP server. Exchange Online can't be reached from here, so Login only gets as far
	/// as the token request and then reports the failure; the rest is the IMAP client's.
	/// </summary>
	public class ClientImapOAuth : Client
	{
		private const string IMAP_HOST = "outlook.office365.com";
		private const string SCOPE = "https://outlook.office365.com/.default";
		private readonly string m_sTenantId;
		private readonly string m_sApplicationId;
		private readonly string m_sApplicationSecret;

		public ClientImapOAuth(string sTenantId, string sApplicationId, string sApplicationSecret)
		{
			m_sTenantId = sTenantId ?? "";
			m_sApplicationId = sApplicationId ?? "";
			m_sApplicationSecret = sApplicationSecret ?? "";
		}

		/// <summary>
		/// Signs in to the mailbox of the user; false when the token or the IMAP login fails.
		/// </summary>
		public bool Login(string sUser)
		{
			try
			{
				string sToken = GetAccessToken();
				m_Imap = new ImapClient(Core.NewProtocolLogger());
				m_Imap.Connect(IMAP_HOST, 993, SecureSocketOptions.SslOnConnect);
				m_Imap.Authenticate(new SaslMechanismOAuth2(sUser, sToken));
				return true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Exchange Online sign-in for " + sUser + " failed: " + ex.Message, "ERROR");
				return false;
			}
		}

		protected override bool Connect()
		{
			return m_Imap != null && m_Imap.IsConnected && m_Imap.IsAuthenticated;
		}

		private string GetAccessToken()
		{
			string sUrl = "https://login.microsoftonline.com/" + Uri.EscapeDataString(m_sTenantId) + "/oauth2/v2.0/token";
			string sBody = "client_id=" + Uri.EscapeDataString(m_sApplicationId) + "&client_secret=" + Uri.EscapeDataString(m_sApplicationSecret)
				+ "&scope=" + Uri.EscapeDataString(SCOPE) + "&grant_type=client_credentials";
			HttpWebRequest req = (HttpWebRequest)WebRequest.Create(sUrl);
			req.Method = "POST";
			req.ContentType = "application/x-www-form-urlencoded";
			req.Timeout = 20000;
			byte[] b = Encoding.UTF8.GetBytes(sBody);
			using (Stream s = req.GetRequestStream())
				s.Write(b, 0, b.Length);
			using (WebResponse resp = req.GetResponse())
			using (StreamReader sr = new StreamReader(resp.GetResponseStream()))
				return (string)JObject.Parse(sr.ReadToEnd())["access_token"];
		}
	}
}

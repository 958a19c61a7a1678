using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.GaltaNias;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;
using MimeAttachment = Dorneno.DornenoNetwork.Mime.Attachment;

namespace Dorneno.IxviDex
{
	/// <summary>
	/// A mail to be sent by SMTP (MailKit) and saved as a document. The SMTP server is the
	/// setting SMTPSERVER (host[:port], default 127.0.0.1:25) with SMTPUSER/SMTPPASSWORD; a mail
	/// sent securely uses Config's Secure* settings instead (Sending sets them).
	/// </summary>
	public class OutgoingMessage
	{
		private readonly App m_App;
		private MimeMessage m_mmSent = null;
		private string m_sInReplyTo = null;

		public string m_sServer;
		public string m_sSmtpUser;
		public string m_sSmtpPassword;

		public bool SecureEmail = false;
		public string Html = string.Empty;
		public string Text = string.Empty;
		public string Subject = string.Empty;
		public string ReplyTo = string.Empty;
		public string FromName = string.Empty;
		public string FromEmail = string.Empty;
		/// <summary>
		/// The item the mail belongs to (outbox key dockey); the saved mail is linked to it.
		/// </summary>
		public string ItemKey = string.Empty;
		public string HtmlBodyPath = string.Empty;
		public string MessageDataFile = string.Empty;
		public DateTime GroupSendAfter = DateTime.MinValue;
		public DateTime ResendAfter = DateTime.MinValue;
		public List<string> To = new List<string>();
		public List<string> Cc = new List<string>();
		public List<string> Bcc = new List<string>();
		/// <summary>
		/// Files sent with the mail (Mime.Attachment).
		/// </summary>
		public ArrayList Attachments = new ArrayList();
		/// <summary>
		/// Images of the HTML (Mime.Attachment with CID), sent as related parts.
		/// </summary>
		public ArrayList StationaryAttachments = new ArrayList();
		/// <summary>
		/// Names of files that were not sent (too large).
		/// </summary>
		public ArrayList MissingAttachments = new ArrayList();
		public List<string> TempFiles = new List<string>();
		/// <summary>
		/// The last Send() failed because the SMTP server could not be reached.
		/// </summary>
		public bool SMTPConnectionError = false;
		public string ErrorMessage = string.Empty;

		public OutgoingMessage(App app)
		{
			m_App = app;
			m_sServer = app.Config.GetGlobalVar("SMTPSERVER", "127.0.0.1:25");
			m_sSmtpUser = app.Config.GetGlobalVar("SMTPUSER", "");
			m_sSmtpPassword = DornenoGlobal.DornenoDecrypt2(app.Config.GetGlobalVar("SMTPPASSWORD", ""));
		}

		public void AddErrorMessage(string sMessage)
		{
			if (string.IsNullOrEmpty(sMessage))
				return;
			ErrorMessage = (ErrorMessage.Length == 0) ? sMessage : ErrorMessage + "; " + sMessage;
		}

		/// <summary>
		/// Builds the MIME message and sends it; false on failure, with SMTPConnectionError set when
		/// the server could not be reached (or refused the connection) and ErrorMessage.
		/// </summary>
		public bool Send()
		{
			SMTPConnectionError = false;
			MimeMessage mm;
			try
			{
				mm = BuildMessage();
			}
			catch (Exception ex)
			{
				AddErrorMessage(ex.Message);
				Trace.WriteLine("Mail not built: " + ex.Message, "ERROR");
				return false;
			}

			string sHost = (m_sServer ?? "").Trim();
			int iPort = SecureEmail ? m_App.Config.SecurePortNumber : 25;
			int iColon = sHost.LastIndexOf(':');
			int iHostPort;
			if (iColon > 0 && int.TryParse(sHost.Substring(iColon + 1), out iHostPort))
			{
				iPort = iHostPort;
				sHost = sHost.Substring(0, iColon);
			}
			using (SmtpClient smtp = new SmtpClient(Dorneno.DornenoNetwork.Core.NewProtocolLogger()))
			{
				smtp.Timeout = 30000;
				try
				{
					smtp.Connect(sHost, iPort, (iPort == 465) ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
				}
				catch (Exception ex) when (ex is SocketException || ex is IOException || ex is SslHandshakeException || ex is TimeoutException || ex is SmtpProtocolException)
				{
					SMTPConnectionError = true;
					AddErrorMessage("SMTP server " + sHost + ":" + iPort + " not reached: " + ex.Message);
					Trace.WriteLine(ErrorMessage, "ERROR");
					return false;
				}
				try
				{
					if (!string.IsNullOrEmpty(m_sSmtpUser))
						smtp.Authenticate(m_sSmtpUser, m_sSmtpPassword ?? "");
					smtp.Send(mm);
					smtp.Disconnect(true);
					m_mmSent = mm;
					Trace.WriteLine("Mail \"" + Subject + "\" sent to " + string.Join(";", To.Concat(Cc).Concat(Bcc)));
					return true;
				}
				catch (Exception ex)
				{
					AddErrorMessage(ex.Message);
					Trace.WriteLine("Mail \"" + Subject + "\" not sent: " + ex.Message, "ERROR");
					return false;
				}
			}
		}

		private MimeMessage BuildMessage()
		{
			MimeMessage mm = new MimeMessage();
			string sFromEmail = FromEmail, sFromName = FromName;
			if (string.IsNullOrEmpty(sFromEmail))
			{
				string sMailbox = m_App.Email.DornenoMailboxFrom();
				sFromEmail = m_App.Email.GetSmtpFromEmailAddress(sMailbox);
				sFromName = sMailbox.Split('<')[0].Trim();
			}
			mm.From.Add(new MailboxAddress(string.IsNullOrEmpty(sFromName) || sFromName == sFromEmail ? "" : sFromName, sFromEmail));
			foreach (string s in To.Where(x => x.Trim().Length > 0))
				mm.To.Add(MailboxAddress.Parse(s.Trim()));
			foreach (string s in Cc.Where(x => x.Trim().Length > 0))
				mm.Cc.Add(MailboxAddress.Parse(s.Trim()));
			foreach (string s in Bcc.Where(x => x.Trim().Length > 0))
				mm.Bcc.Add(MailboxAddress.Parse(s.Trim()));
			if (!string.IsNullOrEmpty(ReplyTo))
				mm.ReplyTo.Add(MailboxAddress.Parse(ReplyTo.Trim()));
			if (!string.IsNullOrEmpty(m_sInReplyTo))
				mm.InReplyTo = m_sInReplyTo.Trim('<', '>');
			mm.Subject = Subject ?? "";

			BodyBuilder bb = new BodyBuilder();
			string sText = Text ?? "";
			foreach (string sMissing in MissingAttachments)
				sText += "\r\n" + "Not attached (too large): " + sMissing;
			bb.TextBody = (sText.Trim().Length == 0 && !string.IsNullOrEmpty(Html)) ? DornenoGlobal.HTMLToText(Html, true) : sText;
			if (!string.IsNullOrEmpty(Html))
				bb.HtmlBody = Html;
			foreach (MimeAttachment a in StationaryAttachments)
			{
				MimeEntity e = bb.LinkedResources.Add(a.FileName, a.FileData);
				e.ContentId = a.CID;
			}
			foreach (MimeAttachment a in Attachments)
				bb.Attachments.Add(a.FileName, a.FileData);
			mm.Body = bb.ToMessageBody();
			return mm;
		}

		/// <summary>
		/// Saves the sent mail as a document (ITEMPROFILE_KEY2 EMAIL) in the sender's e-mail book,
		/// folder "Sent", with the .eml as its file, linked to ItemKey when given.
		/// </summary>
		public bool SaveInDorneno()
		{
			if (m_mmSent == null)
				return false;
			string sTemp = null;
			try
			{
				string sFrom = string.IsNullOrEmpty(FromEmail) ? m_App.Email.GetSmtpFromEmailAddress(m_App.Email.DornenoMailboxFrom()) : FromEmail;
				string sBook = m_App.Email.CreateEmailBook(sFrom, "Sent");
				GaltaNiaDocument di = new GaltaNiaDocument();
				di.Application = m_App;
				if (sBook.Length == 0 || !di.NewItem(sBook, "DOCUMENT"))
					return false;
				di.ItemDataRow["ITEMPROFILE_KEY2"] = "EMAIL";
				di.ItemDataRow["ITEM_CREATED_BY"] = "IXVIDEX";
				di.ItemDataRow["EMAIL1"] = m_mmSent.From.ToString();
				di.ItemDataRow["EMAIL2"] = Cut(string.Join(";", To));
				di.ItemDataRow["EMAIL3"] = Cut(string.Join(";", Cc));
				di.ItemDataRow["SUBJECT1"] = Subject;
				di.ItemDataRow["DOCUMENT_DATE"] = DateTime.Now;
				di.Memo = (Text ?? "").Trim().Length > 0 ? Text : DornenoGlobal.HTMLToText(Html, false);
				di.Commit();

				sTemp = DornenoTempFile.GetTempFileName(m_App.Config.TempPath, ".eml");
				m_mmSent.WriteTo(sTemp);
				IGaltaNiaBlob blob = (IGaltaNiaBlob)Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromType("BLOB");
				blob.Application = m_App;
				blob.NewItem(di.ItemKey, "BLOB", string.Empty, sTemp, "mail.eml");
				if (!string.IsNullOrEmpty(ItemKey))
					di.LinkItemByKey(ItemKey, "SENTMAIL", false);
				Trace.WriteLine("Sent mail saved as document " + di.ItemKey);
				return true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Sent mail not saved: " + ex.Message, "ERROR");
				return false;
			}
			finally
			{
				if (sTemp != null)
					DornenoFSO.DeleteFile(sTemp);
			}
		}

		/// <summary>
		/// Tells a sender that the message was not registered, from the product's mailbox.
		/// </summary>
		public bool SendDenyMessage(string sToAddress, Dorneno.DornenoNetwork.Message msg)
		{
			To.Clear();
			To.Add(sToAddress);
			m_sInReplyTo = msg.MessageID;
			Subject = "Not registered: " + msg.Subject;
			string sTo = string.Join("; ", msg.To.Cast<object>().Select(a => a.ToString()));
			Text = "Your message \"" + msg.Subject + "\" of " + msg.MessageDate.ToString("yyyy-MM-dd HH:mm") + " to " + sTo
				+ " was not registered: " + sToAddress + " may not send mail to this mailbox.";
			Html = string.Empty;
			bool bSent = Send();
			Trace.WriteLine("Deny message to " + sToAddress + (bSent ? " sent" : " not sent: " + ErrorMessage));
			return bSent;
		}

		private static string Cut(string s)
		{
			return (s.Length > 255) ? s.Substring(0, 255) : s;
		}
	}
}

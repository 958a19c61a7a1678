/*
 * Reads an IMAP mailbox through MailKit. The constructor settles host and port. Connect logs in
 * lazily and GetFolders uses it. FetchMessages opens one folder and queues its UIDs, which
 * FetchNextMessage then downloads one at a time. The open folder and the UID queue are shared
 * state, so FetchNextMessage and DeleteMessages act on the folder the last FetchMessages opened.
 * FetchMessages does not connect by itself and returns -1 when no connection exists. Failures are
 * traced and come back as null, -1 or an invalid message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using MailKit;
using MailKit.Net.Imap;
using MailKit.Security;
using MimeKit;

namespace Dorneno.DornenoNetwork
{
	/// <summary>
	/// A mailbox on an IMAP server (MailKit's ImapClient), logged in with login and password.
	/// Port 993 is TLS from the start; other ports use STARTTLS when the server offers it.
	/// </summary>
	public class Client : IClient
	{
		public enum ServerTypeEnum
		{
			IMAP
		}

		private readonly string m_sServer;
		private readonly string m_sLogin;
		private readonly string m_sPassword;
		private readonly int m_iPort;
		protected ImapClient m_Imap = null;
		private IMailFolder m_Folder = null;
		private readonly Queue<UniqueId> m_qUids = new Queue<UniqueId>();

		/// <param name="sServer">host name, or host:port (that port wins over iPort)</param>
		public Client(string sServer, string sLogin, string sPassword, ServerTypeEnum serverType, int iPort)
		{
			m_sServer = (sServer ?? "").Trim();
			// Port 143 is used when iPort is zero or negative.
			m_iPort = (iPort > 0) ? iPort : 143;
			// A numeric tail after the last colon overrides iPort: "host:993" gives host "host"
			// and port 993; iColon > 0 ignores a leading colon.
			int iColon = m_sServer.LastIndexOf(':');
			int iHostPort;
			if (iColon > 0 && int.TryParse(m_sServer.Substring(iColon + 1), out iHostPort))
			{
				m_iPort = iHostPort;
				m_sServer = m_sServer.Substring(0, iColon);
			}
			m_sLogin = sLogin ?? "";
			m_sPassword = sPassword ?? "";
		}

		protected Client()
		{
		}

		/// <summary>
		/// Connects and logs in (once); false when that fails.
		/// </summary>
		protected virtual bool Connect()
		{
			// A live, logged-in client is reused; otherwise a new one is made, so a dropped
			// connection is rebuilt on the next call.
			if (m_Imap != null && m_Imap.IsConnected && m_Imap.IsAuthenticated)
				return true;
			try
			{
				m_Imap = new ImapClient(Core.NewProtocolLogger());
				m_Imap.Connect(m_sServer, m_iPort, (m_iPort == 993) ? SecureSocketOptions.SslOnConnect : SecureSocketOptions.StartTlsWhenAvailable);
				m_Imap.Authenticate(m_sLogin, m_sPassword);
				return true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("IMAP " + m_sLogin + "@" + m_sServer + ":" + m_iPort + ": " + ex.Message, "ERROR");
				// Clears the half-made client so the next Connect starts from scratch.
				EndConnection();
				return false;
			}
		}

		public string[] GetFolders()
		{
			if (!Connect())
				return null;
			try
			{
				List<string> lst = new List<string>();
				// INBOX goes first; Contains keeps it from being listed twice, and NonExistent or
				// NoSelect folders are skipped because they cannot be opened.
				lst.Add(m_Imap.Inbox.FullName);
				foreach (FolderNamespace ns in m_Imap.PersonalNamespaces)
					foreach (IMailFolder f in m_Imap.GetFolders(ns))
						if (!lst.Contains(f.FullName) && (f.Attributes & FolderAttributes.NonExistent) == 0 && (f.Attributes & FolderAttributes.NoSelect) == 0)
							lst.Add(f.FullName);
				return lst.ToArray();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("IMAP folders of " + m_sLogin + ": " + ex.Message, "ERROR");
				return null;
			}
		}

		public int FetchMessages(string sFolder, int iLastUid, int iMaxAgeDays)
		{
			m_qUids.Clear();
			try
			{
				// Close(false) leaves messages flagged Deleted in place.
				if (m_Folder != null && m_Folder.IsOpen)
					m_Folder.Close(false);
				m_Folder = (string.Compare(sFolder, "INBOX", true) == 0) ? m_Imap.Inbox : m_Imap.GetFolder(sFolder);
				m_Folder.Open(FolderAccess.ReadWrite);
				if (m_Folder.Count == 0)
					return iLastUid;
				// "UID FETCH n:*" also answers with the last message when its UID is below n; the
				// caller skips what it has read already
				UniqueIdRange range = new UniqueIdRange(new UniqueId((uint)Math.Max(0, iLastUid) + 1), UniqueId.MaxValue);
				IList<IMessageSummary> lst = m_Folder.Fetch(range, MessageSummaryItems.UniqueId | MessageSummaryItems.InternalDate);
				DateTimeOffset dtOldest = (iMaxAgeDays > 0) ? DateTimeOffset.Now.AddDays(-iMaxAgeDays) : DateTimeOffset.MinValue;
				int iLast = iLastUid;
				// Ascending UID order sets the queue order. iLast also counts messages skipped as
				// too old, so they are not fetched again: old 42 and new 45 return 45 and queue
				// only 45.
				foreach (IMessageSummary ms in lst.OrderBy(m => m.UniqueId.Id))
				{
					iLast = Math.Max(iLast, (int)ms.UniqueId.Id);
					if (ms.InternalDate == null || ms.InternalDate.Value >= dtOldest)
						m_qUids.Enqueue(ms.UniqueId);
				}
				return iLast;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("IMAP fetch " + sFolder + ": " + ex.Message, "ERROR");
				return -1;
			}
		}

		public Message FetchNextMessage()
		{
			if (m_qUids.Count == 0 || m_Folder == null)
				return null;
			// Dequeued before the read, so a failing message is not retried; Invalid keeps its UID
			// for the caller.
			UniqueId uid = m_qUids.Dequeue();
			try
			{
				MimeMessage mm = m_Folder.GetMessage(uid);
				return new Message((int)uid.Id, mm, m_sServer);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("IMAP message " + uid + " can't be read: " + ex.Message, "ERROR");
				return Message.Invalid((int)uid.Id);
			}
		}

		public void DeleteMessages(int[] aUids)
		{
			if (m_Folder == null || aUids == null || aUids.Length == 0)
				return;
			try
			{
				List<UniqueId> lst = aUids.Select(i => new UniqueId((uint)i)).ToList();
				m_Folder.AddFlags(lst, MessageFlags.Deleted, true);
				// Only the given UIDs are expunged, not every message flagged Deleted in the
				// folder.
				m_Folder.Expunge(lst);
			}
			catch (Exception ex)
			{
				Trace.WriteLine("IMAP delete: " + ex.Message, "ERROR");
			}
		}

		public void EndConnection()
		{
			try
			{
				if (m_Imap != null && m_Imap.IsConnected)
					m_Imap.Disconnect(true);
			}
			catch (Exception)
			{
			}
			if (m_Imap != null)
				m_Imap.Dispose();
			// Nulling the client makes the next Connect reconnect.
			m_Imap = null;
			m_Folder = null;
			m_qUids.Clear();
		}
	}
}

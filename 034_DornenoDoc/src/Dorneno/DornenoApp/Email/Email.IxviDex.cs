using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNias;

namespace Dorneno.DornenoApp.Email
{
	/// <summary>
	/// The mail side of the App (App.Email), as 027's mail service calls it. The mailboxes are
	/// ITEM rows of type EMAIL (the product's own mailbox has the key EMAIL_.DORNENO; see
	/// EmailAddress for their fields); their folders, with the fetch flag and the last UID read,
	/// are rows of EMAILFOLDER. Received mail of the product's mailbox and of mailboxes with the
	/// default container goes to e-mail books: CONTAINER items found by IT_EXTID
	/// "EMAILBOOK:&lt;address&gt;[/&lt;folder&gt;]". Named address lists are ITEM rows of type
	/// EMAILLIST (name TEXT1, addresses EMAIL1); addresses of people are ADDRESS items (EMAIL1)
	/// under their contact book.
	/// </summary>
	public class EmailManager
	{
		public const string DORNENO_MAILBOX_KEY = "EMAIL_.DORNENO";
		private const string EMAILBOOK_PARENT = "EMAILBOOKMENU";

		private readonly App m_App;
		private List<EmailAddress> m_lstAddresses = new List<EmailAddress>();

		public EmailManager(App app)
		{
			m_App = app;
		}

		/// <summary>
		/// The mailboxes, read anew on each call (with their folders).
		/// </summary>
		public List<EmailAddress> EmailAddresses
		{
			get
			{
				List<EmailAddress> lst = new List<EmailAddress>();
				DataTable dt = m_App.DataConn.SqlParamQuery("SELECT * FROM ITEM WHERE ITEMTYPE_KEY = 'EMAIL' AND ITEM_DELETED IS NULL ORDER BY ITEM_KEY");
				foreach (DataRow dr in dt.Rows)
					lst.Add(new EmailAddress(m_App, dr));
				m_lstAddresses = lst;
				return lst;
			}
		}

		/// <summary>
		/// Mail to the product's mailbox is registered only for senders who are users (a USRINFO
		/// item with that EMAIL1).
		/// </summary>
		public bool RegisterThruDorneno(string sFromAddress)
		{
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT COUNT(*) FROM ITEM WHERE ITEMTYPE_KEY = 'USRINFO' AND EMAIL1 = @p0 AND ITEM_DELETED IS NULL", sFromAddress ?? "");
			return dt.Rows.Count > 0 && DornenoGlobal.ConvertNullToInt32(dt.Rows[0][0]) > 0;
		}

		public string CreateEmailBook(string sAddress)
		{
			return CreateEmailBook(sAddress, "");
		}

		/// <summary>
		/// The key of the e-mail book of an address (and folder), created when it is not there.
		/// </summary>
		public string CreateEmailBook(string sAddress, string sFolder)
		{
			string sName = (sAddress ?? "").Trim().ToLowerInvariant() + (string.IsNullOrEmpty(sFolder) ? "" : "/" + sFolder);
			string sExtId = "EMAILBOOK:" + sName;
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY = 'CONTAINER' AND IT_EXTID = @p0 AND ITEM_DELETED IS NULL", sExtId);
			if (dt.Rows.Count > 0)
				return DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][0]);
			OGaltaNiaContainer book = new OGaltaNiaContainer();
			book.Application = m_App;
			if (!book.NewItem(EMAILBOOK_PARENT, "CONTAINER"))
				return string.Empty;
			book.ItemDataRow["TITLE"] = "E-mail " + sName;
			book.ItemDataRow["ITEMTYPE_KEY2"] = "DOCUMENT";
			book.ItemDataRow["EMAIL1"] = sAddress;
			book.ItemDataRow["IT_EXTID"] = sExtId;
			book.Commit();
			Trace.WriteLine("E-mail book " + book.ItemKey + " created for " + sName);
			return book.ItemKey;
		}

		/// <summary>
		/// Writes the folders (fetch flag, last UID) of every mailbox of the last EmailAddresses call.
		/// </summary>
		public void CommitFolders()
		{
			foreach (EmailAddress ea in m_lstAddresses)
				CommitFolders(ea);
		}

		public void CommitFolders(EmailAddress ea)
		{
			foreach (KeyValuePair<string, EmailAddress.Folder> kv in ea.Folders)
			{
				if (!kv.Value.Changed)
					continue;
				if (m_App.DataConn.SqlParamExec("INSERT INTO EMAILFOLDER (EMAIL_KEY, FOLDER_NAME, FETCH_FOLDER, LAST_UID) VALUES (@p0, @p1, @p2, @p3) " +
					"ON DUPLICATE KEY UPDATE FETCH_FOLDER = @p2, LAST_UID = @p3", ea.ItemKey, kv.Key, kv.Value.Fetch ? "1" : "0", kv.Value.LastUID) >= 0)
					kv.Value.Changed = false;
			}
		}

		/// <summary>
		/// The ADDRESS item with this e-mail address (sAddrType) and its contact book (sConType,
		/// its parent when that is a CONTAINER); "" for what is not found.
		/// </summary>
		public void FindAddressFromEmail(string sEmail, ref string sAddrType, ref string sConType)
		{
			sAddrType = "";
			sConType = "";
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT A.ITEM_KEY, P.ITEM_KEY FROM ITEM A LEFT JOIN ITEM P ON P.ITEM_KEY = A.IT_PARENT_KEY AND P.ITEMTYPE_KEY = 'CONTAINER' " +
				"WHERE A.ITEMTYPE_KEY = 'ADDRESS' AND A.EMAIL1 = @p0 AND A.ITEM_DELETED IS NULL ORDER BY A.ITEM_KEY", sEmail ?? "");
			if (dt.Rows.Count > 0)
			{
				sAddrType = DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][0]);
				sConType = DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][1]);
			}
		}

		/// <summary>
		/// The named address lists: TEXT1 the name, ITEM_KEY its addresses (';'-separated, or one
		/// "SMTP:..." entry).
		/// </summary>
		public DataTable GetAllEmailAddresses()
		{
			return m_App.DataConn.SqlParamQuery("SELECT TEXT1, EMAIL1 AS ITEM_KEY FROM ITEM WHERE ITEMTYPE_KEY = 'EMAILLIST' AND ITEM_DELETED IS NULL ORDER BY TEXT1");
		}

		/// <summary>
		/// "SMTP:address" (an address of the mail server's own directory): true and the address.
		/// </summary>
		public bool GetEmailIdFromSMTP(string sText, ref string sAddress)
		{
			string s = (sText ?? "").Trim();
			if (s.StartsWith("SMTP:", StringComparison.OrdinalIgnoreCase) && s.Length > 5)
			{
				sAddress = s.Substring(5).Trim();
				return true;
			}
			return false;
		}

		/// <summary>
		/// The address of "Name &lt;address&gt;" or "mailto:address"; the trimmed text otherwise.
		/// </summary>
		public string GetSmtpFromEmailAddress(string sText)
		{
			string s = (sText ?? "").Trim();
			int iOpen = s.LastIndexOf('<');
			int iClose = s.LastIndexOf('>');
			if (iOpen >= 0 && iClose > iOpen)
				s = s.Substring(iOpen + 1, iClose - iOpen - 1).Trim();
			if (s.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
				s = s.Substring(7);
			return s;
		}

		/// <summary>
		/// An outbox file may be a notification to users (first line "notification=..."); those are
		/// traced here, the mail itself is sent like any other.
		/// </summary>
		public void ProcessNotificationFile(string sFile)
		{
			try
			{
				using (System.IO.StreamReader sr = new System.IO.StreamReader(sFile))
				{
					string sFirst = sr.ReadLine() ?? "";
					if (sFirst.StartsWith("notification=", StringComparison.OrdinalIgnoreCase))
						Trace.WriteLine("Notification mail " + sFirst.Substring(13) + " in " + sFile);
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine("ProcessNotificationFile " + sFile + ": " + ex.Message, "WARNING");
			}
		}

		/// <summary>
		/// Sent mail is saved as a document (setting EMAILSAVESENTMAIL, default 1; a sender listed in
		/// EMAILNOSAVESENDERS, ';'-separated, is not saved).
		/// </summary>
		public bool SaveSentMail(string sFromAddress)
		{
			if (m_App.Config.GetGlobalVar("EMAILSAVESENTMAIL", "1") != "1")
				return false;
			foreach (string s in m_App.Config.GetGlobalVar("EMAILNOSAVESENDERS", "").Split(';'))
				if (s.Trim().Length > 0 && string.Compare(s.Trim(), sFromAddress ?? "", true) == 0)
					return false;
			return true;
		}

		/// <summary>
		/// The sender "Name &lt;address&gt;" of the product's own mailbox (item EMAIL_.DORNENO:
		/// TITLE, EMAIL1; setting EMAILFROM when it is not there).
		/// </summary>
		public string DornenoMailboxFrom()
		{
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT TITLE, EMAIL1 FROM ITEM WHERE ITEM_KEY = @p0 AND ITEM_DELETED IS NULL", DORNENO_MAILBOX_KEY);
			if (dt.Rows.Count > 0 && DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][1]).Length > 0)
			{
				string sName = DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][0]);
				return (sName.Length > 0 ? sName : "Dorneno") + " <" + DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][1]) + ">";
			}
			return m_App.Config.GetGlobalVar("EMAILFROM", "Dorneno <dorneno@localhost>");
		}
	}

	/// <summary>
	/// A mailbox: an ITEM row of type EMAIL. EMAIL1 address; TEXT1 server; TEXT2 login; TEXT3
	/// password (DornenoDecrypt2); TEXT4 container; TEXT5 copy container; TEXT6 file share
	/// folder; TEXT8 allowed senders (';'-separated addresses, "@domain" or "*@domain"; empty: all).
	/// Flags: BOL1 register in container, BOL2 delete fetched mail, BOL3 answer refused senders,
	/// BOL4 default container (an e-mail book per folder), BOL5 save attachments in the file
	/// share, BOL6 Exchange Online.
	/// </summary>
	public class EmailAddress
	{
		public class Folder
		{
			public bool Fetch;
			public int LastUID;
			public bool Changed;
		}

		private readonly Dictionary<string, Folder> m_dicFolders = new Dictionary<string, Folder>();

		public EmailAddress(App app, DataRow dr)
		{
			ItemKey = Text(dr, "ITEM_KEY");
			Address = Text(dr, "EMAIL1");
			Server = Text(dr, "TEXT1");
			Login = Text(dr, "TEXT2");
			Password = Text(dr, "TEXT3");
			Container = Text(dr, "TEXT4");
			CopyContainer = Text(dr, "TEXT5");
			FileSharePath = Text(dr, "TEXT6");
			AllowedSenders = Text(dr, "TEXT8");
			RegisterInContainer = DornenoGlobal.ConvertNullToBool(dr["BOL1"]);
			DeleteEmails = DornenoGlobal.ConvertNullToBool(dr["BOL2"]);
			NotifyNotRegistered = DornenoGlobal.ConvertNullToBool(dr["BOL3"]);
			DefaultContainer = DornenoGlobal.ConvertNullToBool(dr["BOL4"]);
			SaveInFileShare = DornenoGlobal.ConvertNullToBool(dr["BOL5"]);
			IsExchangeOnline = DornenoGlobal.ConvertNullToBool(dr["BOL6"]);
			if (app != null)
			{
				DataTable dt = app.DataConn.SqlParamQuery("SELECT FOLDER_NAME, FETCH_FOLDER, LAST_UID FROM EMAILFOLDER WHERE EMAIL_KEY = @p0", ItemKey);
				foreach (DataRow drFolder in dt.Rows)
					m_dicFolders[Text(drFolder, "FOLDER_NAME")] = new Folder { Fetch = DornenoGlobal.ConvertNullToBool(drFolder["FETCH_FOLDER"]), LastUID = DornenoGlobal.ConvertNullToInt32(drFolder["LAST_UID"]) };
			}
		}

		private static string Text(DataRow dr, string sColumn)
		{
			return dr.Table.Columns.Contains(sColumn) ? DornenoGlobal.ConvertNullAndTrim(dr[sColumn]) : string.Empty;
		}

		public string ItemKey { get; private set; }
		public string Address { get; private set; }
		public string Login { get; private set; }
		public string Password { get; private set; }
		public string Server { get; private set; }
		public string Container { get; private set; }
		public string CopyContainer { get; private set; }
		public string FileSharePath { get; private set; }
		public string AllowedSenders { get; private set; }
		public bool RegisterInContainer { get; private set; }
		public bool DeleteEmails { get; private set; }
		public bool NotifyNotRegistered { get; private set; }
		public bool DefaultContainer { get; private set; }
		public bool SaveInFileShare { get; private set; }
		public bool IsExchangeOnline { get; private set; }

		public bool IsDornenoMailbox
		{
			get { return string.Compare(ItemKey, EmailManager.DORNENO_MAILBOX_KEY, true) == 0; }
		}

		/// <summary>
		/// Reception is set up: a login and a server (or Exchange Online).
		/// </summary>
		public bool ReceptionConfigured
		{
			get { return Login.Length > 0 && (Server.Length > 0 || IsExchangeOnline); }
		}

		internal Dictionary<string, Folder> Folders
		{
			get { return m_dicFolders; }
		}

		public bool HasFolder(string sFolder)
		{
			return m_dicFolders.ContainsKey(sFolder ?? "");
		}

		/// <summary>
		/// A folder found on the server; only INBOX is fetched until the mailbox says otherwise.
		/// </summary>
		public void AddFolder(string sFolder)
		{
			m_dicFolders[sFolder ?? ""] = new Folder { Fetch = string.Compare(sFolder, "INBOX", true) == 0, LastUID = 0, Changed = true };
		}

		public bool FetchFolder(string sFolder)
		{
			Folder f;
			return m_dicFolders.TryGetValue(sFolder ?? "", out f) && f.Fetch;
		}

		public int GetLastUID(string sFolder)
		{
			Folder f;
			return m_dicFolders.TryGetValue(sFolder ?? "", out f) ? f.LastUID : 0;
		}

		/// <summary>
		/// Sets the folder's last UID read; returns the one it had before.
		/// </summary>
		public int SetLastUID(string sFolder, int iLastUID)
		{
			Folder f;
			if (!m_dicFolders.TryGetValue(sFolder ?? "", out f))
			{
				AddFolder(sFolder);
				f = m_dicFolders[sFolder ?? ""];
			}
			int iOld = f.LastUID;
			f.LastUID = iLastUID;
			f.Changed = true;
			return iOld;
		}

		/// <summary>
		/// The sender is in the allowed senders (an address, "@domain" or "*@domain", or "*"); with
		/// no allowed senders every sender is allowed.
		/// </summary>
		public bool IsSenderAllowed(string sSender)
		{
			string sFrom = (sSender ?? "").Trim();
			bool bAnyEntry = false;
			foreach (string sEntry in AllowedSenders.Split(new char[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string s = sEntry.Trim();
				if (s.Length == 0)
					continue;
				bAnyEntry = true;
				if (s == "*")
					return true;
				if (s.StartsWith("*@"))
					s = s.Substring(1);
				if (s.StartsWith("@") ? sFrom.EndsWith(s, StringComparison.OrdinalIgnoreCase) : string.Compare(s, sFrom, true) == 0)
					return true;
			}
			return !bAnyEntry;
		}
	}
}

using System;
using System.Data;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The mail settings that 027's mail service (Reception, Sending) reads, and the global memos
	/// (long settings in the table GLOBAL_MEMO).
	/// </summary>
	public partial class Config
	{
		private bool? m_bExternalIdColumnExists = null;

		/// <summary>
		/// Folder of the outbox files mail*.txt (setting OUTBOXDIRECTORY; default DocRoot/email/outbox).
		/// </summary>
		public string OutboxDirectory
		{
			get { return GetGlobalVar("OUTBOXDIRECTORY", Dorneno.DornenoDoc.DornenoGlobal.AssemblePath(DocRoot, "email/outbox")); }
		}

		/// <summary>
		/// Port of the IMAP servers of the mailboxes (setting IMAPPORT; default 143).
		/// </summary>
		public int IMAPPort
		{
			get { return IntVar("IMAPPORT", 143); }
		}

		public string ExchangeOnlineAzureTenantID
		{
			get { return GetGlobalVar("EXCHANGEONLINEAZURETENANTID", ""); }
		}

		public string ExchangeOnlineApplicationID
		{
			get { return GetGlobalVar("EXCHANGEONLINEAPPLICATIONID", ""); }
		}

		public string ExchangeOnlineApplicationSecret
		{
			get { return GetGlobalVar("EXCHANGEONLINEAPPLICATIONSECRET", ""); }
		}

		/// <summary>
		/// Tenant, application and secret of Exchange Online are all set.
		/// </summary>
		public bool ExchangeOnlineSettingsAvailable
		{
			get { return ExchangeOnlineAzureTenantID.Length > 0 && ExchangeOnlineApplicationID.Length > 0 && ExchangeOnlineApplicationSecret.Length > 0; }
		}

		/// <summary>
		/// Mailboxes marked Exchange Online are read through Exchange Online (setting USEEXCHANGEONLINEFORREADINGMAIL = 1).
		/// </summary>
		public bool UseExchangeOnlineForReadingMail
		{
			get { return GetGlobalVar("USEEXCHANGEONLINEFORREADINGMAIL", "0") == "1"; }
		}

		/// <summary>
		/// Only messages of at most this many days are fetched (setting EXCHANGEONLINEMAXMESSAGEAGEINDAYS; 0: all).
		/// </summary>
		public int ExchangeOnlineMaxMessageAgeInDays
		{
			get { return IntVar("EXCHANGEONLINEMAXMESSAGEAGEINDAYS", 0); }
		}

		/// <summary>
		/// A received message is stored as its .eml file only, instead of memo, HTML and
		/// attachments (setting EMAILSAVERECEIVEDASEML = 1).
		/// </summary>
		public bool EmailSaveReceivedMessagesAsEml
		{
			get { return GetGlobalVar("EMAILSAVERECEIVEDASEML", "0") == "1"; }
		}

		/// <summary>
		/// The table ITEM has the column IT_EXTID (looked up once).
		/// </summary>
		public bool ExternalIdColumnExists
		{
			get
			{
				if (m_bExternalIdColumnExists == null)
					m_bExternalIdColumnExists = m_App.DataConn.ColumnExists("IT_EXTID", "ITEM", "ITEM_KEY");
				return m_bExternalIdColumnExists.Value;
			}
		}

		/// <summary>
		/// A document may be linked to more than one contact book (setting ALLOWMULTICONBOOK = 1).
		/// </summary>
		public bool AllowMultiConBook
		{
			get { return GetGlobalVar("ALLOWMULTICONBOOK", "0") == "1"; }
		}

		/// <summary>
		/// SMTP server for mails sent securely (setting SECURESMTPSERVER).
		/// </summary>
		public string SecureServerName
		{
			get { return GetGlobalVar("SECURESMTPSERVER", ""); }
		}

		public int SecurePortNumber
		{
			get { return IntVar("SECURESMTPPORT", 465); }
		}

		public string SecureUserName
		{
			get { return GetGlobalVar("SECURESMTPUSER", ""); }
		}

		public string SecurePassword
		{
			get { return GetGlobalVar("SECURESMTPPASSWORD", ""); }
		}

		/// <summary>
		/// A long setting from GLOBAL_MEMO; "" when there is none.
		/// </summary>
		/// <param name="bCached">kept for the callers; the memo is always read from the database</param>
		public string GetGlobalMemo(string sName, bool bCached)
		{
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT MEMO_VALUE FROM GLOBAL_MEMO WHERE MEMO_VARIABLE = @p0", sName);
			return (dt.Rows.Count > 0) ? Dorneno.DornenoDoc.DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][0]) : "";
		}

		/// <summary>
		/// Writes a long setting to GLOBAL_MEMO.
		/// </summary>
		public void SetGlobalMemo(string sName, string sValue, bool bCached)
		{
			m_App.DataConn.SqlParamExec("INSERT INTO GLOBAL_MEMO (MEMO_VARIABLE, MEMO_VALUE) VALUES (@p0, @p1) ON DUPLICATE KEY UPDATE MEMO_VALUE = @p1", sName, sValue);
		}

		private int IntVar(string sName, int iDefault)
		{
			int i;
			return int.TryParse(GetGlobalVar(sName, "").Trim(), out i) ? i : iDefault;
		}
	}
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	public partial class Audit
	{
		private AuditData m_Data = null;

		/// <summary>
		/// Audit transactions: one AUDIT record for a whole action and the item events it raised.
		/// </summary>
		public AuditData Data
		{
			get
			{
				if (m_Data == null)
					m_Data = new AuditData(m_App);
				return m_Data;
			}
		}
	}

	/// <summary>
	/// An audit transaction collects the item events (DELETE, NEW, ...) raised between
	/// StartAuditTransaction and CommitAuditTransaction and writes them as one AUDIT record
	/// (AUDIT_TYPE TRANSACTION, AUDIT_TABLE the kind of object, AUDIT_RECORD_KEY the item key,
	/// AUDIT_FIELD the action). A transaction that is not committed writes nothing; starting a
	/// new one drops it.
	/// </summary>
	public partial class AuditData
	{
		private const int MAX_DETAILS = 4000;
		private readonly App m_App;
		private bool m_bOpen = false;
		private string m_sAction = string.Empty;
		private string m_sTable = string.Empty;
		private string m_sItemKey = string.Empty;
		private readonly List<string> m_lstEvents = new List<string>();

		internal AuditData(App app)
		{
			m_App = app;
		}

		/// <param name="sAction">what is done (an action name or the key of the item)</param>
		/// <param name="sTable">kind of object (ITEM, USERPROFILE, ...)</param>
		public void StartAuditTransaction(string sAction, string sTable)
		{
			if (m_bOpen)
				m_App.OnEvent -= CollectEvent;
			m_sAction = sAction ?? string.Empty;
			m_sTable = sTable ?? string.Empty;
			m_lstEvents.Clear();
			m_bOpen = true;
			m_App.OnEvent += CollectEvent;
		}

		/// <summary>
		/// The item the transaction is about (also before the transaction starts).
		/// </summary>
		public void SetTransactionItemKey(string sItemKey)
		{
			m_sItemKey = sItemKey ?? string.Empty;
		}

		/// <summary>
		/// Writes the record; false when no transaction is open or writing failed.
		/// </summary>
		public bool CommitAuditTransaction()
		{
			if (!m_bOpen)
				return false;
			m_App.OnEvent -= CollectEvent;
			m_bOpen = false;
			string sDetails = string.Join("; ", m_lstEvents);
			if (sDetails.Length > MAX_DETAILS)
				sDetails = sDetails.Substring(0, MAX_DETAILS);
			Trace.WriteLine("Audit transaction " + m_sAction + " on " + m_sTable + " " + m_sItemKey + ": " + m_lstEvents.Count + " item events", "AUDIT");
			return m_App.DataConn.SqlParamExec("INSERT INTO AUDIT (AUDIT_KEY, AUDIT_DATE, AUDIT_USER, AUDIT_TYPE, AUDIT_TABLE, AUDIT_RECORD_KEY, AUDIT_FIELD, AUDIT_DETAILS) VALUES (@p0, @p1, @p2, 'TRANSACTION', @p3, @p4, @p5, @p6)",
				DornenoGlobal.DornenoGetUID(), DateTime.Now, m_App.User.UserName, m_sTable, m_sItemKey, m_sAction.Length > 100 ? m_sAction.Substring(0, 100) : m_sAction, sDetails) == 1;
		}

		private void CollectEvent(string sEventName, object oEventData)
		{
			string[] sParms = oEventData as string[];
			if (sEventName == App.ITEM_EVENT && sParms != null && sParms.Length > 4)
				m_lstEvents.Add(sParms[0] + " " + sParms[3] + " " + sParms[4]);
		}
	}
}

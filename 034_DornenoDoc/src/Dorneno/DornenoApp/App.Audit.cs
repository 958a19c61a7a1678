using System;
using System.Diagnostics;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// The audit trail: rows of the table AUDIT, written unless the setting AUDIT is 0.
	/// </summary>
	public partial class App
	{
		/// <summary>
		/// Which part of the product wrote an audit record.
		/// </summary>
		public enum AuditType
		{
			AU_GALTANIA,
			ActionCreatedItem,
			Signed
		}

		private Audit m_Audit = null;

		public Audit Audit
		{
			get
			{
				if (m_Audit == null)
					m_Audit = new Audit(this);
				return m_Audit;
			}
		}

		/// <summary>
		/// Writes an audit record about a row of a table.
		/// </summary>
		/// <param name="sFieldName">the field concerned ("" for the whole row)</param>
		/// <param name="index">index hint (MariaDB picks its own)</param>
		/// <param name="bForce">write it also when auditing is off</param>
		/// <returns>true when the record was written (or auditing is off)</returns>
		public bool AuditRecord(string sTable, string sRecordKey, AuditType type, string sFieldName, Db.Index index, string sDetails, bool bForce)
		{
			if (!bForce && Config.GetGlobalVar("AUDIT", "1") == "0")
				return true;
			return DataConn.SqlParamExec("INSERT INTO AUDIT (AUDIT_KEY, AUDIT_DATE, AUDIT_USER, AUDIT_TYPE, AUDIT_TABLE, AUDIT_RECORD_KEY, AUDIT_FIELD, AUDIT_DETAILS) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7)",
				DornenoGlobal.DornenoGetUID(), DateTime.Now, User.UserName, type.ToString(), sTable ?? "", sRecordKey ?? "", sFieldName ?? "",
				(sDetails != null && sDetails.Length > 4000) ? sDetails.Substring(0, 4000) : sDetails) == 1;
		}
	}

	/// <summary>
	/// The texts of audit records (App.Audit).
	/// </summary>
	public partial class Audit
	{
		private App m_App;

		internal Audit(App app)
		{
			m_App = app;
		}

		/// <summary>
		/// The details of an audit record about linking or unlinking an item (also traced).
		/// </summary>
		/// <param name="sAction">Link or Unlink</param>
		public string AuditLinkUnlinkItemAttempts(string sItemKey, string sItemType, string sAction)
		{
			string sDetails = sAction + " " + sItemType + " " + sItemKey + " by '" + m_App.User.UserName + "' at " + DornenoGlobal.TimestampString();
			Trace.WriteLine(sDetails, "AUDIT");
			return sDetails;
		}
	}
}

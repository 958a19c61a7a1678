namespace Dorneno.DornenoApp
{
	public partial class App
	{
		/// <summary>
		/// Writes an audit record as the 7-argument form does; sEmail is the address of the user
		/// the action was done for (AUDIT_EMAIL; null or "" for none).
		/// </summary>
		public bool AuditRecord(string sTable, string sRecordKey, AuditType type, string sFieldName, Db.Index index, string sDetails, bool bForce, string sEmail)
		{
			if (!bForce && Config.GetGlobalVar("AUDIT", "1") == "0")
				return true;
			return DataConn.SqlParamExec("INSERT INTO AUDIT (AUDIT_KEY, AUDIT_DATE, AUDIT_USER, AUDIT_TYPE, AUDIT_TABLE, AUDIT_RECORD_KEY, AUDIT_FIELD, AUDIT_DETAILS, AUDIT_EMAIL) VALUES (@p0, @p1, @p2, @p3, @p4, @p5, @p6, @p7, @p8)",
				DornenoDoc.DornenoGlobal.DornenoGetUID(), System.DateTime.Now, User.UserName, type.ToString(), sTable ?? "", sRecordKey ?? "", sFieldName ?? "",
				(sDetails != null && sDetails.Length > 4000) ? sDetails.Substring(0, 4000) : sDetails, string.IsNullOrEmpty(sEmail) ? null : sEmail) == 1;
		}
	}
}

/*
 * Defines what a database back end must supply. It takes a connection string through InitDb and
 * exposes the live IDbConnection. Many members only return SQL text for callers to splice into
 * statements: dates, null replacement, bit tests, substrings, wildcards, concatenation and index
 * hints. The same object then runs statements through SqlExec, SqlQuery and the SqlFirst helpers,
 * or through commands filled by AddParameter. It also reads and writes blob columns.
 */
using System;
using System.Text;
using System.Data;
using System.Collections.Specialized;

namespace Dorneno.SAML.Common
{
	public interface IDornenoDatabaseConnection
	{
		 #region Methods
			/// <summary>
			/// Returns sSql with sIndexHint applied to the table aliased sTableAlias; it only
			/// builds text and runs nothing.
			/// </summary>
			string AddIndexHint(string sSql, string sIndexHint, string sTableAlias);
			string AllUpper(string sFieldName);
            IDbConnection Connection
            {
                get;
            }
            string DateToSql(DateTime date,bool bUseTime);
            string DateToSql(DateTime date);
			/// <summary>
			/// Reports through the out parameter the index name that
			/// DornenoUserPrimaryKeyUpdateSqlText takes as its input.
			/// </summary>
			bool DornenoUserPrimaryKeyIsUpdated(out string sDornenoUserPrimaryIndex);
			string DornenoUserPrimaryKeyUpdateSqlText(string sDornenoUserPrimaryIndex);
			bool FullTextEnabled{get;}
			void InitDb(string sConnectionstring);
			/// <summary>
			/// Returns a SQL expression that replaces a null sColumn with oReplaceValue;
			/// bStringColumn says whether the column holds text.
			/// </summary>
			string IsNull(string sColumn, object oReplaceValue, bool bStringColumn);
			string SqlBit(string sFieldName, int iBit, bool bInvert);
			string SqlConcat{get;}
			/// <summary>
			/// Gives two results: the string return value and the byte array in btRet, which is
			/// assigned before the call returns.
			/// </summary>
			string GetBlobColumn(string sTable, string sKeyField, string sKeyValue, string sBlobColumnName, string sCond, bool bUseByteArray, out byte[] btRet);
			string SqlEncode(object oData); 
			string SqlEncode(string sData, bool bAddDelimiters);
			string EncodeLikeCondition(string sCondition);
			int SqlExec(string sSql); 
			DateTime SqlFirstDate(string sSql); 
			int SqlFirstNum(string sSql); 
			DataRow SqlFirstRow(string sSql); 
			string SqlFirstString(string sSql); 
			/// <summary>
			/// dsResult is passed by ref, so an implementation may replace the caller's DataSet;
			/// iStartRecord and iMaxRecords limit which rows are loaded.
			/// </summary>
			void SqlQuery(string sSql, ref DataSet dsResult, string sTableName, int iStartRecord, int iMaxRecords);
			string SqlSubstr(string sInputText, int iStartIndex, int iLength, string sColumnAlias);
			string SqlWildcard {get;}
			bool SupportsSubSelects{get;}
			bool TableExists(string sTableName);
			/// <summary>
			/// The overloads take raw bytes, bytes plus select and insert statements supplied by
			/// the caller, or a string plus the Encoding to store it in.
			/// </summary>
			void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, byte[] btBlobData, string sBlobColumnName, string sCond);
            void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, byte[] btBlobData, string sBlobColumnName, string sCond, string sSelectStatement, string sInsertStatement);
			void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, string sBlobData, string sBlobColumnName, string sCond, System.Text.Encoding encoding, string sSelectStatement, string sInsertStatement);
            void UpdateDataSet(ref System.Data.DataSet dsUpdate, string sTable);
            void UpdateSqlView(string sUpdTable, string sViewTables, string sSetPart, string sWherePart, string sUpdFlds, string sSelFlds, 
                string sAdoTbl, string sAdoKey, string sOraHint, bool bExecOneByOne);
            string UpperWhenNeeded(string sFieldName);
            string GetFulltextQuery(string sSearch, string sFields, string sFormula, string sItemTypes, string sBookKeyQuery);
            string RTrimWhenNeeded(string sFieldName);
            string ServerVersion { get; }
            /// <summary>
            /// The bool result tells whether cmdParam was put on cmd; the command overload of
            /// SqlQuery then runs that command.
            /// </summary>
            bool AddParameter(IDbCommand cmd, Db.CommandParameter cmdParam);
            void SqlQuery(IDbCommand cmd, ref DataSet dsResult, string sTableName, int iStartRecord, int iMaxRecords);
            string ParameterChar { get; }
            void ClearPool(IDbConnection conn);
            NameValueCollection ServerMessages { get; }
            string DecodeStringValue(string sEncodedValue);
            bool DisableSqlParameterParsing { get; }

		#endregion
	}
}

using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Threading;
using Dorneno.SAML.Common.Db;
using Dorneno.DornenoDoc;

namespace Dorneno.SAML.Common
{
    internal class DornenoParseSql
    {
        internal static IDbCommand ParseParams(IDornenoDatabaseConnection oDornenoConn, IDbConnection conn, ref string sSql)
        {
            IDbCommand cmd = conn.CreateCommand();

#region

            //Disable parameter parsing when sSql contains sp related code
            bool bDisableSqlParameterParsing = oDornenoConn.DisableSqlParameterParsing;
            if (sSql.StartsWith("exec sp_") ||
                sSql.IndexOf(" exec sp_fulltext_") > 0 ||
                sSql.StartsWith("SELECT USER_NAME(O.UID) FROM DBO.SYSOBJECTS O"))
            {
                bDisableSqlParameterParsing = true;
            }

            if (bDisableSqlParameterParsing)
            {
                cmd.CommandText = sSql;
                return cmd;
            }
            #endregion
            //Must use parameterized queries
            int iStringCounter = 0;
            int iDateCounter = 0;
            StringBuilder sb = new StringBuilder(sSql.Length);
            int iNextQoute = -1;
            int iDateFlagIndex = -1;
            int iCurrentQoute = -1;
            int iCopyIndex = -1;
            bool bInString = false;
            string sError = string.Empty;
            System.Text.Encoding cp1252 = System.Text.Encoding.GetEncoding(1252);
            char[] disallowedParameterChars = new char[] {'\'', ';', '\\'};

            do
            {
                iDateFlagIndex = bInString ? -1 : sSql.IndexOf("@DT", iNextQoute + 1);
                iNextQoute = sSql.IndexOf('\'', iNextQoute + 1);

                if (iDateFlagIndex >= 0 && (iDateFlagIndex < iNextQoute || iNextQoute < 0))
                {
                    //~Date parameter:
                    DateTime test = DornenoGlobal.TimestampToDate(sSql.Substring(iDateFlagIndex + 3, 14));
                    if (test == DateTime.MinValue)
                    {
                        iNextQoute = iDateFlagIndex + 2;
                        sError = "Incorrect @DT parameter detected";
                        break;
                    }
                    //DateTime parameter
                    iCopyIndex = iDateFlagIndex;
                    sb.Append(sSql, iCurrentQoute + 1, iCopyIndex - iCurrentQoute - 1);
                    iCurrentQoute = iDateFlagIndex + 16;
                    iNextQoute = iCurrentQoute;
                    iDateCounter++;
                    IDbDataParameter parameter = cmd.CreateParameter();
                    parameter.ParameterName = string.Format("{0}D{1}", oDornenoConn.ParameterChar, iDateCounter);
                    parameter.DbType = DbType.DateTime;
                    parameter.Value = test;
                    cmd.Parameters.Add(parameter);
                    sb.Append(parameter.ParameterName);
                    if (iCurrentQoute < sSql.Length-1 && char.IsLetterOrDigit(sSql[iCurrentQoute+1])) 
                        { sb.Append(' '); }
                    continue;
                }
                
                if (iNextQoute >= 0)
                {
                    if (bInString)
                    {
                        //2 successive qoutes is a sure way to end up in the if (bInString) part
                        for (; iNextQoute < sSql.Length - 2 && sSql[iNextQoute] == '\'' && sSql[iNextQoute + 1] == '\''; iNextQoute += 2) ;

                        if (sSql[iNextQoute] == '\'')
                        {
                            //found " " string
                            bInString = false;
                            iCurrentQoute = iNextQoute;
                            int iLength = iCurrentQoute - iCopyIndex - 1;
                            string sParam = oDornenoConn.DecodeStringValue(sSql.Substring(iCopyIndex + 1, iLength));
                            if (iLength < 2 && sParam.IndexOfAny(disallowedParameterChars) < 0)
                            {
                                sb.Append(sSql, iCopyIndex, iLength + 2);
                            }
                            else
                            {
                                iStringCounter++;
                                IDbDataParameter parameter = cmd.CreateParameter();
                                parameter.ParameterName = string.Format("{0}P{1}", oDornenoConn.ParameterChar, iStringCounter);
                                if (iLength <= 64 &&
                                    cp1252.GetString(cp1252.GetBytes(sParam)) == sParam)
                                {
                                    parameter.DbType = DbType.AnsiString;
                                }
                                else
                                {
                                    parameter.DbType = DbType.String;
                                }
                                parameter.Value = sParam;
                                cmd.Parameters.Add(parameter);
                                sb.Append(parameter.ParameterName);
                                if (iCurrentQoute < sSql.Length - 1 && char.IsLetterOrDigit(sSql[iCurrentQoute + 1]))
                                {
                                    sb.Append(' ');
                                }
                            }
                        }
                    }
                    else
                    {
                        bInString = true;
                        iCopyIndex = iNextQoute;
                        sb.Append(sSql, iCurrentQoute + 1, iCopyIndex - iCurrentQoute - 1);
                        iCurrentQoute = -1;
                    }
                }
                else
                {
                    if (!bInString) { sb.Append(sSql, iCurrentQoute + 1, sSql.Length - iCurrentQoute-1); }
                    else
                    {
                        sError = "Parse error";
                    }
                }
            } while (iNextQoute >= 0 || iDateFlagIndex >= 0);

            if (sError.Length == 0)
            {
                cmd.CommandText = sb.ToString();
                //additional parameter hacking detection, not strictly needed , but more debug friendly.
                string[] disallowedSequences = new String[] {"/*", ";", "\\", "--", "//" };
                for (int i = 0; i < disallowedSequences.Length; i++)
                {
                    if (cmd.CommandText.IndexOf(disallowedSequences[i]) >= 0)
                    {
                        sError = string.Format("Disallowed character sequence [{0}] detected", disallowedSequences[i]);
                    }
                }
            }
            if(sError.Length>0)
            {
                Trace.WriteLine(string.Format("{0} in: {1}", sError, sSql));
                return null;
            }
            return cmd;
        }
    }
    /// <summary>
    /// Helper class implementing IDornenoDatabaseConnection with
    /// SqlServer specific implementations
    /// </summary>
    public class DornenoSqlServerConnection : IDornenoDatabaseConnection
    {
        private string m_sConnectionString;
        private string m_sServerVersion;
        private NameValueCollection m_oServerMessages;

        private const int COMMANDTIMEOUT = 30;


        /// <summary>
        /// Creates a DornenoSqlServerConnection instance
        /// </summary>
        public DornenoSqlServerConnection()
            : base()
        {
        }

        /// <summary>
        /// Initializes DornenoSqlServerConnection instance
        /// </summary>
        /// <param name="sConnectionstring">Connectionstring</param>
        public void InitDb(string sConnectionstring)
        {
            m_sConnectionString = sConnectionstring;
        }

        /// <summary>
        /// Executes a sql select statement
        /// </summary>
        /// <param name="sSql">Sql select statement</param>
        /// <param name="dsResult">Dataset for result of query</param>
        /// <param name="sTableName">Table name to fill into dataset</param>
        /// <param name="iStartRecord">Start record</param>
        /// <param name="iMaxRecords">Number of records to request</param>
        public void SqlQuery(string sSql, ref DataSet dsResult, string sTableName,
                             int iStartRecord, int iMaxRecords)
        {
            using (SqlConnection conn = CreateDatabaseConnection(false))
            {
                SqlDataAdapter adapter = new SqlDataAdapter((SqlCommand)DornenoParseSql.ParseParams(this, conn, ref sSql));
                adapter.SelectCommand.CommandTimeout = COMMANDTIMEOUT;
                if (adapter.MissingSchemaAction != MissingSchemaAction.Add)
                {
                    adapter.MissingSchemaAction = MissingSchemaAction.Add;
                }
                adapter.Fill(dsResult, iStartRecord, iMaxRecords, sTableName);
            }
        }

        /// <summary>
        /// Executes a sql non select query, ie. Update, Delete or Insert
        /// </summary>
        /// <param name="sSql">Non-select sql</param>
        /// <returns>Number of affected rows</returns>
        public int SqlExec(string sSql)
        {
            using (SqlConnection conn = CreateDatabaseConnection())
            {
                SqlCommand cmd = (SqlCommand)DornenoParseSql.ParseParams(this, conn, ref sSql);
                cmd.CommandTimeout = COMMANDTIMEOUT;
                return cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Executes a sql statement and returns the first selected value as a string
        /// </summary>
        /// <param name="sSql">Sql statement</param>
        /// <returns>First selected value as a string or empty string (not null)
        ///          if there is no row returned</returns>
        public string SqlFirstString(string sSql)
        {
            using (SqlConnection conn = CreateDatabaseConnection())
            {
                IDbCommand cmd = DornenoParseSql.ParseParams(this, conn, ref sSql);
                object o = cmd.ExecuteScalar();
                if (o != null)
                {
                    return o.ToString().TrimEnd(new char[] { });
                }
                return string.Empty;
            }

        }

        /// <summary>
        /// Executes a sql statement and returns the first selected value as an integer
        /// </summary>
        /// <param name="sSql">Sql statement</param>
        /// <returns>First selected value as an integer or -1 if there is no row selected</returns>
        public int SqlFirstNum(string sSql)
        {
            using (SqlConnection conn = CreateDatabaseConnection())
            {
                IDbCommand cmd = DornenoParseSql.ParseParams(this, conn, ref sSql);
                object o = cmd.ExecuteScalar();
                if (o != null)
                {
                    return DornenoGlobal.ConvertNullToInt32(o);
                }
                return -1;
            }
        }

        /// <summary>
        /// Executes a sql statement and returns the first selected value as a DateTime
        /// </summary>
        /// <param name="sSql">Sql statement</param>
        /// <returns>First selected value as a DateTime or DateTime.MinValue if there is no row selected</returns>
        public DateTime SqlFirstDate(string sSql)
        {
            using (SqlConnection conn = CreateDatabaseConnection())
            {
                IDbCommand cmd = DornenoParseSql.ParseParams(this, conn, ref sSql);
                object o = cmd.ExecuteScalar();
                if (o != DBNull.Value)
                {
                    return Convert.ToDateTime(o);
                }
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Executes a sql statement and returns the first selected row as a DataRow object
        /// </summary>
        /// <param name="sSql">Sql statement</param>
        /// <returns>First selected row as a DataRow object or null if there is no row selected</returns>
        public DataRow SqlFirstRow(string sSql)
        {
            using (SqlConnection conn = CreateDatabaseConnection(false))
            {
                DataTable dtResult = new DataTable();
                SqlDataAdapter adapter = new SqlDataAdapter((SqlCommand)DornenoParseSql.ParseParams(this, conn, ref sSql));
                
                adapter.Fill(dtResult);

                if (dtResult.Rows.Count > 0)
                {
                    return dtResult.Rows[0];
                }

                return null;
            }
        }

        private SqlConnection CreateDatabaseConnection()
        {
            return CreateDatabaseConnection(true);
        }
        /// <summary>
        /// Creates an SqlConnection
        /// </summary>
        /// <returns>Newly created SqlConnection if database exists and can be accessed; otherwise null</returns>
        public SqlConnection CreateDatabaseConnection(bool bOpen)
        {
            try
            {
                SqlConnection conn = new SqlConnection(m_sConnectionString);
                if (bOpen)
                {
                    conn.Open();
                }
                if (conn.State == ConnectionState.Open)
                {
                    m_sServerVersion = conn.ServerVersion;
                }
                InitializeServerMessages(conn);
                return conn;
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return null;
        }

        /// <summary>
        /// Encodes an object into Sql for various data types, handling special character restrictions and syntax
        /// for each datalype
        /// </summary>
        /// <param name="oData">Object data</param>
        /// <returns>Converted sql data</returns>
        public string SqlEncode(object oData)
        {
            string sType = oData.GetType().Name;
            string sRet;
            try
            {
                switch (sType.ToUpper())
                {
                    case "DATETIME":
                        if ((DateTime) oData == DateTime.MinValue)
                        {
                            sRet = "NULL";
                        }
                        else
                        {
                            sRet = DateToSql((DateTime) oData, true);
                        }
                        break;
                    case "INT":
                    case "INT32":
                    case "INT64":
                    case "INT16":
                    case "DECIMAL":
                    case "LONG":
                    case "DOUBLE":
                        // according to the Sql Server Resource Kit:
                        // the datatypes decimal, int, bigint, smallint, float, money, real and smallmoney 
                        // are type numeric and do not require delimiters. The data is recognized as a 
                        // number and processes as such. All allow the + and - unary operators to indicate 
                        // positive or negative values.
                        // (Probably in other languages, the format of doubles is using Invariant Culture) 
                        sRet = oData.ToString().Replace(NumberFormatInfo.CurrentInfo.NumberDecimalSeparator,
                                                        NumberFormatInfo.InvariantInfo.NumberDecimalSeparator);
                        break;
                    case "BOOL":
                    case "BOOLEAN":
                        // bit and timestamp are also "special", but ignore that
                        if ((bool) oData)
                        {
                            sRet = SqlEncode("1", true);
                        }
                        else
                        {
                            sRet = SqlEncode("0", true);
                        }
                        break;
                    case "DBNULL":
                        sRet = "NULL";
                        break;
                    case "STRING":
                    default:
                        // unicode (n) delimiters not supported, varchar will support all needed characters;
                        sRet = SqlEncode(oData.ToString(), true);
                        break;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
                sRet = "";
            }

            return sRet;
        }
        /// <summary>
        /// Encodes a string into Sql, handling special character restrictions for Sql Server; currently
        /// escapes single qoutes, but no other characters
        /// </summary>
        /// <param name="sData">Object data</param>
        /// <param name="bAddDelimiters">True if prefix-, and postfixdelimiters should be added (qoutes for a string)</param>
        /// <returns>Converted sql data</returns>
        public string SqlEncode(string sData, Boolean bAddDelimiters)
        {
            sData = sData.Replace("'", "''");
            if (bAddDelimiters) { sData = "'" + sData + "'"; }
            return sData;
        }

        /// <summary>
        /// Converts a string, which will be used as pattern in a 'like <pattern>' construct
        /// to make sure the string is encoded correctly for use in such a query.
        /// </summary>
        /// <param name="sCondition">the string to encode for use in 'like <condition>' constructs</param>
        /// <returns>the encoded string for use in a 'like <condition>' construct</returns>
        public string EncodeLikeCondition(string sCondition)
        {
            return sCondition.Replace("[", "[[]");
        }

        /// <summary>
        /// Retrieves the concat operator used in this database
        /// </summary>
        public string SqlConcat
        {
            get { return "+"; }
        }

        /// <summary>
        /// Builds a substr-string for this database
        /// </summary>
        /// <param name="sInputText">the text to retrieve a part from (typically a column)</param>
        /// <param name="iStartIndex">the index to begin reading from</param>
        /// <param name="iLength">the number of characters to take (including) starting at iStartIndex</param>
        /// <param name="sColumnAlias">the 'as' clause alias for this column, can be left out; just pass string.Empty in that case</param>
        /// <returns></returns>
        public string SqlSubstr(String sInputText, int iStartIndex, int iLength, string sColumnAlias)
        {
            string sRet = "SUBSTRING(" + sInputText + "," + iStartIndex.ToString() + "," + iLength.ToString() + ")";
            if (sColumnAlias != null && sColumnAlias.Length > 0)
            {
                sRet += " AS " + sColumnAlias;
            }
            return sRet;
        }

        /// <summary>
        /// Encodes a datetime into Sql, handling special date and time restrictions for Sql Server
        /// </summary>
        /// <param name="date">Datetime data</param>
        /// <param name="bUseTime">True if time should be included (which is not the default for Sql Server)</param>
        /// <returns>Converted sql data</returns>
        public string DateToSql(DateTime date, bool bUseTime)
        {
            string sql = string.Empty;
            int iYear = date.Year;
            if (iYear < System.Data.SqlTypes.SqlDateTime.MinValue.Value.Year) //~ was 1753
            {
                // empty date: not supported for SqlServer (use "null" instead)
                sql = "NULL";
                return sql;
            }

            // just to be sure, encode datetimes using the ISO 8601 which is easy understandable
            // and independend from the current (sqlserver) regional settings.
            // Do not use the "yyyymmdd hh:mm:ss:mmm" because of the milliseconds.

            sql = "CONVERT(datetime, '" + DornenoDate.IsoDateTime(date, bUseTime) + "', 120)";

            return sql;
        }


        /// <summary>
        /// Encodes a datetime into Sql; the time is included when the date has one (see DornenoDate.HasTimePart)
        /// </summary>
        public string DateToSql(DateTime date)
        {
            return DateToSql(date, DornenoDate.HasTimePart(date));
        }

        /// <summary>
        /// Gets a blob column from an Sql database
        /// </summary>
        /// <param name="sTable">Table containing the blob column to get</param>
        /// <param name="sKeyField">Table key field</param>
        /// <param name="sKeyValue">The id</param>
        /// <param name="sBlobColumnName">Blob column to get</param>
        /// <param name="sCond">Addtional condition</param>
        /// <param name="bUseByteArray">True if true byte[] is wanted, false if string is wanted</param>
        /// <param name="btRet">Return value (if procedure returns true, else null)</param>
        /// <returns>Content of blob column as a string, or an empty string if nothing was found</returns>
        public string GetBlobColumn(string sTable, string sKeyField, string sKeyValue, string sBlobColumnName, 
                                    string sCond, bool bUseByteArray, out byte[] btRet)
        {
            btRet = null;
            try
            {
                string sSelectStatement = "SELECT ";
                sSelectStatement += sKeyField + ", " + sBlobColumnName;
                sSelectStatement += " FROM " + sTable + " WHERE " + sKeyField + " = " + SqlEncode(sKeyValue);
                if (sCond.Length > 0) sSelectStatement += " AND " + sCond;
                
                System.Data.DataSet dsData = new System.Data.DataSet();

                SqlQuery(sSelectStatement, ref dsData, "ITEM", 0, 0);

                if (dsData != null && dsData.Tables.Count > 0 && dsData.Tables["ITEM"].Rows.Count > 0)
                {
                    if (dsData.Tables["ITEM"].Columns[sBlobColumnName].DataType.Equals(sTable.GetType()))
                    {
                        string sValue = dsData.Tables["ITEM"].Rows[0][sBlobColumnName].ToString();

                        if (bUseByteArray)
                        {
                            btRet = System.Text.Encoding.Unicode.GetBytes(sValue);
                        }
                        return sValue;
                    }
                    else
                    {
                        try
                        {
                            byte[] buf = (byte[])dsData.Tables["ITEM"].Rows[0][sBlobColumnName];
                            if(bUseByteArray)
                            {
                                btRet = buf;
                            }
                            return System.Text.Encoding.Unicode.GetString(buf).Replace("\0", "");
                        }
                        catch 
                        {
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return string.Empty;
        }

        /// <summary>
        /// Updates or inserts a blob column in an Sql database
        /// </summary>
        /// <param name="sTable">Table containing the blob column to insert/update</param>
        /// <param name="sKeyField">Table key field</param>
        /// <param name="sKeyValue">The id</param>
        /// <param name="sBlobData">The data to update or insert with</param>
        /// <param name="sBlobColumnName">Name of blob column to insert/update</param>
        /// <param name="sCond">Additional condition</param>
        /// <param name="encoding">encoding to use for conversion from sBlobData to stored format</param>
        /// <param name="sSelectStatement">sql SELECT statement to use</param>
        /// <param name="sInsertStatement">sql INSERT statement to use</param>
        public void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, string sBlobData,
                                     string sBlobColumnName, string sCond, Encoding encoding, 
                                     string sSelectStatement, string sInsertStatement)
        {
            try
            {
                using (SqlConnection conn = CreateDatabaseConnection(false))
                {
                    DataSet dsData = new DataSet();
                    SqlDataAdapter SqlAdpt = new SqlDataAdapter();
                    SqlCommandBuilder SqlCmdBuilder = new SqlCommandBuilder(SqlAdpt);

                    SqlAdpt.SelectCommand = (SqlCommand)DornenoParseSql.ParseParams(this, conn, ref sSelectStatement);
                    SqlAdpt.Fill(dsData);

                    if (dsData.Tables[0].Rows.Count == 0 && sCond.Length == 0)
                    {
                        this.SqlExec(sInsertStatement);
                        SqlAdpt.Fill(dsData);
                    }

                    Type dataType = dsData.Tables[0].Columns[sBlobColumnName].DataType;

                    if (dsData.Tables[0].Rows.Count > 0)
                    {
                        if (!dataType.Equals(sBlobColumnName.GetType()))
                        {
                            if (sBlobData.Length > 0)
                            {
                                byte[] btBlob = encoding.GetBytes(sBlobData);
                                dsData.Tables[0].Rows[0][sBlobColumnName] = btBlob;
                            }
                            else
                            {
                                dsData.Tables[0].Rows[0][sBlobColumnName] = DBNull.Value;
                            }
                        }
                        else
                        {
                            dsData.Tables[0].Rows[0][sBlobColumnName] = sBlobData;
                        }
                    }

                    SqlAdpt.Update(dsData);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                throw;
            }
        }

        /// <summary>
        /// Updates or inserts a blob column in an Sql database
        /// </summary>
        /// <param name="sTable">Table containing the blob column to insert/update</param>
        /// <param name="sKeyField">Table key field</param>
        /// <param name="sKeyValue">The id</param>
        /// <param name="btBlobData">The data to update or insert with</param>
        /// <param name="sBlobColumnName">Name of blob column to insert/update</param>
        /// <param name="sCond">Additional condition</param>
        /// <param name="sSelectStatement">sql SELECT statement to use</param>
        /// <param name="sInsertStatement">sql INSERT statement to use</param>
        public void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, 
                                     byte[] btBlobData, string sBlobColumnName, string sCond, 
                                     string sSelectStatement, string sInsertStatement)
        {
            try
            {
                using (SqlConnection conn = CreateDatabaseConnection(false))
                {
                    DataSet dsData = new DataSet();

                    SqlDataAdapter SqlAdpt = new SqlDataAdapter();
                    SqlCommandBuilder SqlCmdBuilder = new SqlCommandBuilder(SqlAdpt);

                    SqlAdpt.SelectCommand = (SqlCommand)DornenoParseSql.ParseParams(this, conn, ref sSelectStatement);
                    SqlAdpt.Fill(dsData);

                    if (dsData.Tables[0].Rows.Count == 0 && sCond.Length == 0)
                    {
                        SqlExec(sInsertStatement);
                        SqlAdpt.Fill(dsData);
                    }

                    Type dataType = dsData.Tables[0].Columns[sBlobColumnName].DataType;

                    if (dsData.Tables[0].Rows.Count > 0)
                    {
                        dsData.Tables[0].Rows[0][sBlobColumnName] = btBlobData;
                    }

                    SqlAdpt.Update(dsData);
                }
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                throw;
            }
        }

        public void UpdateBlobColumn(string sTable, string sKeyField, string sKeyValue, byte[] btBlobData,
                                     string sBlobColumnName, string sCond)
        {
            try
            {
                string sSelectStatement;
                string sInsertStatement;
                BuildMemoStatements(sTable, sKeyField, sKeyValue, sBlobColumnName, sCond, 
                    out sSelectStatement, out sInsertStatement);
                UpdateBlobColumn(sTable, sKeyField, sKeyValue, btBlobData, sBlobColumnName, sCond, 
                    sSelectStatement, sInsertStatement);
            }
            catch (Exception e)
            {
                Trace.WriteLine(e);
                throw;
            }
        }

        private void BuildMemoStatements(string sTable, string sKeyField, string sKeyValue, string sBlobColumnName, string sCond, out string sSelectStatement, out string sInsertStatement)
        {
            sSelectStatement = "SELECT ";
            sSelectStatement += sKeyField + ", " + sBlobColumnName;
            string[] arrKeyValue = null;
            if (sKeyField.IndexOf(",") >= 0)
            {
                string[] arrKeyField = sKeyField.Split(',');
                arrKeyValue = sKeyValue.Split(',');
                sSelectStatement += " FROM " + sTable + " WHERE ";
                for (int iStp = 0; iStp < arrKeyField.Length; iStp++)
                {
                    if (iStp > 0)
                    {
                        sSelectStatement += " AND ";
                    }
                    sSelectStatement += arrKeyField[iStp] + " = " + SqlEncode(arrKeyValue[iStp]);
                }
            }
            else
            {
                sSelectStatement += " FROM " + sTable + " WHERE " + sKeyField + " = " + SqlEncode(sKeyValue);
            }
            if (sCond.Length > 0)
            {
                sSelectStatement += " AND (" + sCond + ")";
            }

            sInsertStatement = "INSERT INTO " + sTable + " (" + sKeyField + ", " + sBlobColumnName + ") VALUES (";
            if (arrKeyValue != null)
            {
                for (int iStp = 0; iStp < arrKeyValue.Length; iStp++)
                {
                    if (iStp > 0)
                    {
                        sInsertStatement += ", ";
                    }
                    sInsertStatement += SqlEncode(arrKeyValue[iStp]);
                }
            }
            else
            {
                sInsertStatement += SqlEncode(sKeyValue);
            }
            sInsertStatement += ", NULL)";
        }


        /// <summary>
        /// Updates data in the database from a dataset if the item already exists or inserts a new row
        /// </summary>
        /// <param name="dsUpdate">The dataset (datatable) with the data to insert/update</param>
        /// <param name="sTable">Table name to use</param>
        public void UpdateDataSet(ref DataSet dsUpdate, string sTable)
        {
            using (SqlConnection conn = CreateDatabaseConnection(false))
            {
                string sFields = string.Empty;
                string sParams = string.Empty;

                SqlDataAdapter SqlAdpt = new SqlDataAdapter();
                SqlCommand Insert = new SqlCommand();
                Insert.Connection = conn;

                foreach (DataColumn dcColumn in dsUpdate.Tables[sTable].Columns)
                {
                    System.Data.SqlDbType dbType = System.Data.SqlDbType.VarChar;

                    switch (dcColumn.DataType.ToString())
                    {
                        case "System.String":
                            dbType = System.Data.SqlDbType.VarChar; break;
                        case "System.Date":
                        case "System.DateTime":
                            dbType = System.Data.SqlDbType.DateTime; break;
                        case "System.Int32":
                        case "System.Int64":
                        case "System.Int16":
                            dbType = System.Data.SqlDbType.Int; break;
                        case "System.Decimal":
                            dbType = System.Data.SqlDbType.Decimal; break;
                        default:
                            Console.WriteLine("Unknown datatype " + dcColumn.DataType.ToString()); break;
                    }
                    Insert.Parameters.Add("@" + dcColumn.ColumnName, dbType, 255, dcColumn.ColumnName);

                    if (sFields.Length > 0)
                    {
                        sFields += ", ";
                        sParams += ", ";
                    }
                    sFields += dcColumn.ColumnName;
                    sParams += "@" + dcColumn.ColumnName;
                }

                Insert.CommandText = "INSERT INTO " + sTable + "(" + sFields + ") VALUES (" + sParams + ")";
                SqlAdpt.InsertCommand = Insert;
                SqlAdpt.Update(dsUpdate, sTable);

            }
        }

        public string AddIndexHint(string sSql, string sIndexHint, string sTableAlias)
        {

            if (!sSql.ToUpper().StartsWith("DELETE FROM"))
            {
                sIndexHint = sIndexHint.Split(' ')[0];
                int iStart = sIndexHint.LastIndexOf("_");
                if (iStart > 0)
                {
                    sTableAlias = sIndexHint.ToUpper().Substring(0, iStart) + " " + sTableAlias;
                    sTableAlias = sTableAlias.TrimEnd(new char[] { });
                }

                iStart = 0;
                sIndexHint = " WITH(INDEX(" + sIndexHint + "), NOLOCK)";

                if (sSql.ToUpper().IndexOf(" FROM " + sTableAlias + " WHERE ") > 0)
                {
                    iStart = sSql.ToUpper().IndexOf(" WHERE ");
                }
                else if (sSql.ToUpper().IndexOf(", " + sTableAlias + " WHERE ") > 0)
                {
                    iStart = sSql.ToUpper().IndexOf(" WHERE ");
                }

                else if (sSql.ToUpper().IndexOf(" FROM " + sTableAlias + ",") > 0)
                {
                    iStart = sSql.ToUpper().IndexOf(sTableAlias + ",") + sTableAlias.Length;
                }

                else if (sSql.ToUpper().IndexOf(", " + sTableAlias + ",") > 0)
                {
                    iStart = sSql.ToUpper().IndexOf(sTableAlias + ",") + sTableAlias.Length;
                }

                if (iStart > 0)
                {
                    sSql = sSql.Substring(0, iStart) + " " + sIndexHint + sSql.Substring(iStart);
                }
            }
            return sSql;
        }


        /// <summary>
        /// Converts a column into uppercase if this is supported by the database type (so a no-op if not supported)
        /// </summary>
        /// <param name="sFieldName">the column to convert to uppercase</param>
        /// <returns>the converted, uppercase string</returns>
        public string UpperWhenNeeded(string sFieldName)
        {
            return sFieldName;
        }

        /// <summary>
        /// Converts a column into uppercase (always, in contrast to UpperWhenNeeded)
        /// </summary>
        /// <param name="sFieldName">the column to convert to uppercase</param>
        /// <returns>the converted, uppercase string</returns>
        public string AllUpper(string sFieldName)
        {
            string sRet = string.Empty;
            return "UPPER(" + sFieldName + ")";

        }

        /// <summary>
        /// Returns the database system dependent wildcard characters
        /// </summary>
        public string SqlWildcard
        {
            get { return "%"; }
        }

        public string IsNull(string sColumn, object oReplaceValue, bool bStringColumn)
        {
            string sRet = string.Empty;
            string sDelimiter = string.Empty;

            if (bStringColumn)
            {
                sDelimiter = "'";
            }
            sRet = " ISNULL(" + sColumn.ToUpper() + ", " + sDelimiter + oReplaceValue.ToString() + sDelimiter + ") ";

            return sRet;
        }

        public bool SupportsSubSelects
        {
            get { return true; }
        }

        public string SqlBit(string sFieldName, int iBit, bool bInvert)
        {
            string sRet = string.Empty;
            if (bInvert)
            {
                sRet = "CASE WHEN (CAST(" + sFieldName + " AS BIGINT) & " + iBit.ToString() + ") <> 0 Then '0' Else '1' End";
            }
            else
            {
                sRet = "(CAST(" + sFieldName + " AS BIGINT) & " + iBit.ToString() + ")";
            }
            return sRet;
        }

        public void UpdateSqlView(String sUpdTable, String sViewTables, String sSetPart, String sWherePart, String sUpdFlds, String sSelFlds, String sAdoTbl, String sAdoKey, String sOraHint, bool bExecOneByOne)
        {
            // No-op; view update procedure is for obsolete RDB-view data broker approach; does not work anymore under Sql Server 2000
        }

        public bool FullTextEnabled
        {
            get
            {
                int iCnt = SqlFirstNum("SELECT ColumnProperty(OBJECT_ID('ITEM'), 'SUBJECT1', 'IsFullTextIndexed') AS FTENABLED");
                return (iCnt > 0 ? 1 : 0) == 1;
            }
        }
        public IDbConnection Connection
        {
            get { return CreateDatabaseConnection(false); }
        }

        public bool TableExists(string sTableName)
        {
            string sql = "IF (EXISTS (SELECT 1 FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = " + this.SqlEncode(sTableName, true) + ")) SELECT 1 AS res ELSE SELECT 0 AS res";
            return SqlFirstNum(sql) == 1;
        }
        public string DornenoUserPrimaryKeyUpdateSqlText(string sDornenoUserPrimaryIndex)
        {
            StringBuilder sbUpdateSql = new StringBuilder();
            bool bExpectingPrimaryKey = (sDornenoUserPrimaryIndex != null && sDornenoUserPrimaryIndex.Length > 0);
            try
            {
                sbUpdateSql.Append("ALTER TABLE DORNENO_USER ALTER COLUMN ITEM_KEY CHAR(32) NOT NULL;\r\n");
                if (bExpectingPrimaryKey)
                {
                    sbUpdateSql.Append("ALTER TABLE DORNENO_USER DROP CONSTRAINT " + sDornenoUserPrimaryIndex + ";\r\n");
                }
                sbUpdateSql.Append("ALTER TABLE DORNENO_USER ADD CONSTRAINT PK_DORNENO_USER PRIMARY KEY NONCLUSTERED (USER_KEY,ITEM_KEY);\r\n");
            }
            catch (Exception e)
            {
                Trace.Write(e);
                sbUpdateSql.Append(e.Message);
            }
            return sbUpdateSql.ToString();
        }

        /// <summary>
        /// Checks whether the primary key of DORNENO_USER is already PK_DORNENO_USER (USER_KEY, ITEM_KEY)
        /// </summary>
        /// <param name="sDornenoUserPrimaryIndex">Name of the current primary key constraint of DORNENO_USER, 
        /// or an empty string if there is none; input for DornenoUserPrimaryKeyUpdateSqlText</param>
        /// <returns>True if the primary key is up to date</returns>
        public bool DornenoUserPrimaryKeyIsUpdated(out string sDornenoUserPrimaryIndex)
        {
            sDornenoUserPrimaryIndex = string.Empty;
            try
            {
                sDornenoUserPrimaryIndex = SqlFirstString("SELECT CONSTRAINT_NAME FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS WHERE TABLE_NAME = " + 
                    SqlEncode("DORNENO_USER", true) + " AND CONSTRAINT_TYPE = " + SqlEncode("PRIMARY KEY", true));
                return (string.Compare(sDornenoUserPrimaryIndex, "PK_DORNENO_USER", true) == 0);
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
            return false;
        }

        /// <summary>
        /// Builds a Sql Server full-text query (CONTAINS) returning the ITEM_KEY of the matching items
        /// </summary>
        /// <param name="sSearch">Words to search for; every word must occur</param>
        /// <param name="sFields">Comma separated full-text indexed columns, or empty for all (*)</param>
        /// <param name="sFormula">Additional condition, or empty</param>
        /// <param name="sItemTypes">Comma separated item type keys, or empty for all</param>
        /// <param name="sBookKeyQuery">Sub select of the parent (book) keys to search in, or empty for all</param>
        /// <returns>Select statement</returns>
        public string GetFulltextQuery(string sSearch, string sFields, string sFormula, string sItemTypes, string sBookKeyQuery)
        {
            StringBuilder sbCondition = new StringBuilder();
            foreach (string sWord in (sSearch ?? string.Empty).Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (sbCondition.Length > 0)
                {
                    sbCondition.Append(" AND ");
                }
                sbCondition.Append("\"" + sWord.Replace("\"", string.Empty) + "\"");
            }

            string sSql = "SELECT ITEM_KEY FROM ITEM WHERE CONTAINS(" + 
                (string.IsNullOrEmpty(sFields) ? "*" : "(" + sFields + ")") + ", " + SqlEncode(sbCondition.ToString(), true) + ")";
            if (!string.IsNullOrEmpty(sFormula))
            {
                sSql += " AND (" + sFormula + ")";
            }
            if (!string.IsNullOrEmpty(sItemTypes))
            {
                string sTypes = string.Empty;
                foreach (string sType in sItemTypes.Split(','))
                {
                    sTypes += (sTypes.Length > 0 ? ", " : string.Empty) + SqlEncode(sType.Trim(), true);
                }
                sSql += " AND ITEMTYPE_KEY IN (" + sTypes + ")";
            }
            if (!string.IsNullOrEmpty(sBookKeyQuery))
            {
                sSql += " AND IT_PARENT_KEY IN (" + sBookKeyQuery + ")";
            }
            return sSql;
        }

        /// <summary>
        /// Whitespace trims a fieldname when needed, which is never needed in this class
        /// </summary>
        /// <param name="sFieldName">the field name to trim</param>
        /// <returns>the field name, rtrimmed if needed</returns>
        public string RTrimWhenNeeded(string sFieldName)
        {
            return sFieldName;
        }

        /// <summary>
        /// Sql Server version string
        /// </summary>
        public string ServerVersion
        {
            get
            {
                if (m_sServerVersion == null)
                {
                    using (SqlConnection conn = CreateDatabaseConnection(true))
                    {
                        m_sServerVersion = conn.ServerVersion;
                    }
                }
                return m_sServerVersion;
            }
        }

        /// <summary>
        /// Adds a command parameter to a dbcommand; no additional escaping is needed; sorry for the unclear
        /// parameter names; the "sParameterName" is the name which is used in the query; the cmdparam.Parametername
        /// is the "target" being updated, typically corresponding with a column name in an insert; see 
        /// (also for example code) Dorneno.SAML.Common.BLL.ClsDBDAU.CreateUserRecord for more details.
        /// </summary>
        /// <param name="cmd">dbcommand to add the parameter to</param>
        /// <param name="cmdParam">Parameter to add</param>
        /// <returns></returns>
        public bool AddParameter(IDbCommand cmd, CommandParameter cmdParam)
        {
            try
            {
                SqlParameter prm = cmd.CreateParameter() as SqlParameter;
                prm.ParameterName = FormatParam(cmdParam.ParameterName);
                prm.Direction = ParameterDirection.Input;

                switch (cmdParam.DataType)
                {
                    case DbDataType.Char:
                        prm.SqlDbType = SqlDbType.Char;
                        break;
                    case DbDataType.VarChar:
                        prm.SqlDbType = SqlDbType.VarChar;
                        break;
                    case DbDataType.Numeric:
                        prm.SqlDbType = SqlDbType.Decimal;
                        break;
                    case DbDataType.DateTime:
                        prm.SqlDbType = SqlDbType.DateTime;
                        break;
                }

                prm.Value = cmdParam.Value;
                if (!cmd.Parameters.Contains(prm))
                {
                    cmd.Parameters.Add(prm);
                }
                return true;
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }

            return false;
        }

        /// <summary>
        /// Formats a parameter name by prefixing it with a default parameter chararacter when required
        /// (which is if the name does not already start with the prefix)
        /// </summary>
        /// <param name="sParamName">The parameter name to format</param>
        /// <returns>the formatted parameter name</returns>
        public string FormatParam(string sParamName)
        {
            if (!sParamName.StartsWith(ParameterChar))
            {
                return ParameterChar + sParamName;
            }
            return sParamName;
        }

        /// <summary>
        /// Executes a sql select command
        /// </summary>
        /// <param name="cmd">Command to execute</param>
        /// <param name="dsResult">Dataset for result of query</param>
        /// <param name="sTableName">Table name to fill into dataset</param>
        /// <param name="iStartRecord">Start record</param>
        /// <param name="iMaxRecords">Number of records to request</param>
        public void SqlQuery(IDbCommand cmd, ref DataSet dsResult, string sTableName,
                             int iStartRecord, int iMaxRecords)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(cmd as SqlCommand);
            if (adapter.MissingSchemaAction != MissingSchemaAction.Add)
            {
                adapter.MissingSchemaAction = MissingSchemaAction.Add;
            }
            adapter.Fill(dsResult, iStartRecord, iMaxRecords, sTableName);
        }

        public void SqlQuery(IDbCommand cmd, ref DataSet dsResult, string sTableName)
        {
            SqlQuery(cmd, ref dsResult, sTableName, 0, 0);
        }

        public string ParameterChar
        {
            get { return "@"; }
        }

        public void ClearPool(IDbConnection conn)
        {
            if (conn as SqlConnection != null)
            {
                SqlConnection.ClearPool(conn as SqlConnection);
            }
        }

        public NameValueCollection ServerMessages
        {
            get { return m_oServerMessages; }
        }

        private void InitializeServerMessages(SqlConnection conn)
        {
            try
            {
                if (m_oServerMessages != null)
                {
                    m_oServerMessages.Clear();
                    m_oServerMessages = null;
                }
                if(conn != null)
                {
                    conn.InfoMessage += new SqlInfoMessageEventHandler(conn_InfoMessage);
                }
            }
            catch (Exception e)
            {
                Trace.Write(e);
            }
        }

        void conn_InfoMessage(object sender, SqlInfoMessageEventArgs e)
        {
            if (e.Errors.Count > 0)
            {
                if (m_oServerMessages == null)
                {
                    m_oServerMessages = new NameValueCollection(e.Errors.Count);
                }
                for (int iStp = 0; iStp < e.Errors.Count; iStp++)
                {
                    m_oServerMessages.Add(e.Errors[iStp].Number.ToString(), e.Errors[iStp].Message);
                }
            }
        }

        public string DecodeStringValue(string sEncodedValue)
        {
            return sEncodedValue.Replace("''", "'");
        }

        public bool DisableSqlParameterParsing
        {
            get { return false; }
        }

    }

    /// <summary>
    /// Exception generated by the database helper methods to indicate that a connection lock could not be obtained
    /// </summary>
    public class LockTimeoutException : Exception
    {
        /// <summary>
        /// ctor.
        /// </summary>
        /// <param name="sLockRequestedFor">Unique name for the lock which was requested (not obtained.)</param>
        public LockTimeoutException(string sLockRequestedFor)
            : base("Timeout waiting for lock on " + sLockRequestedFor)
        {
        }
    }
}

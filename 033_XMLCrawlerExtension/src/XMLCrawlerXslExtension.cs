/*
 * Wraps file copying, postcode lookups and an item-table query as methods whose errors inside
 * their try blocks are swallowed, so a failed call returns an empty string or does nothing. Each
 * lookup builds its own App from the admin ini path, so no connection or state is shared between
 * calls and they can run in any order.
 */
using Dorneno.DornenoApp;
using System;
using System.Data;

namespace XMLCrawlerExtension
{
    public class XMLCrawlerXslExtension
    {
        /// <summary>
        /// Copy
        /// </summary>
        public void Copy(string sourceFileName, string destFileName)
        {
            // Defaults overwrite to false, so an existing destination makes File.Copy throw, and
            // the overload below discards that exception.
            Copy(sourceFileName, destFileName, false);
        }

        /// <summary>
        /// Copy
        /// </summary>
        public void Copy(string sourceFileName, string destFileName, bool overwrite)
        {
            // Any exception, such as a missing source or an existing destination, is discarded, so
            // callers get no sign that the copy failed.
            try
            {
                System.IO.File.Copy(sourceFileName, destFileName, overwrite);
            }
            catch (Exception)
            {
            }
        }

        public string CityName(string zipcode, string housenumber)
        {
            string returnString = string.Empty;
            // App and PostCode are created before the try, so an error while building them is not
            // caught here and reaches the caller.
            App dornenoApp = new App(App.GetDornenoAdminIniPath());
            PostCode dornenoPostCode = new PostCode(dornenoApp);

            try
            {
                // A null zipcode or housenumber skips the lookup and leaves the empty string as
                // the result.
                if (zipcode != null && housenumber != null)
                {
                    returnString = dornenoPostCode.GetCity(zipcode, housenumber);
                }

                return returnString;
            }
            catch
            {
                return returnString;
            }
            finally
            {
                dornenoPostCode = null;
                dornenoApp = null;
            }
        }

        public string StreetName(string zipcode, string housenumber)
        {
            string returnString = string.Empty;
            App dornenoApp = new App(App.GetDornenoAdminIniPath());
            PostCode dornenoPostCode = new PostCode(dornenoApp);

            try
            {
                if (zipcode != null && housenumber != null)
                {
                    returnString = dornenoPostCode.GetStreet(zipcode, housenumber);
                }

                return returnString;
            }
            catch
            {
                return returnString;
            }
            finally
            {
                dornenoPostCode = null;
                dornenoApp = null;
            }
        }

        /// <summary>
        /// GetLookupValue
        /// </summary>
        public string GetLookupValue(string parentKey, string lookUpValue, string lookUpField)
        {
            App appObj;
            string sSQLQuery;
            DataSet objDs = new DataSet();
            string lookUpResult = string.Empty;

            appObj = new App(App.GetDornenoAdminIniPath());
            try
            {
                if (appObj != null)
                {
                    if (appObj.DataConn.ValidConnection())
                    {
                        // lookUpField goes into the SQL as an unquoted column name, so only
                        // letters, digits and underscores are allowed; anything else, or an empty
                        // field, returns the empty string.
                        if (!IsSqlIdentifier(lookUpField))
                            return lookUpResult;

                        // For example, lookUpField "code" with lookUpValue "A'B" produces "... AND
                        // CODE='A''B'".
                        sSQLQuery = string.Format("select item_key from item where IT_PARENT_KEY='{0}' AND {1}='{2}'", EscapeSqlLiteral(parentKey), lookUpField.ToUpper(), EscapeSqlLiteral(lookUpValue));
                        appObj.DataConn.SqlQuery(sSQLQuery, objDs, "ITEM");
                        if (objDs.Tables != null && objDs.Tables.Count != 0)
                            if (objDs.Tables[0].Rows.Count != 0)
                            {
                                // When several items match, only the first row's first column is
                                // returned; when none match, the result stays empty.
                                lookUpResult = objDs.Tables[0].Rows[0].ItemArray[0].ToString();
                            }
                    }
                }

                return lookUpResult;
            }
            catch (Exception)
            {
                return lookUpResult;
            }
        }

        private static string EscapeSqlLiteral(string value)
        {
            // Doubling each single quote keeps the value inside its quoted SQL literal; null stays
            // null, which string.Format writes as an empty string.
            return value == null ? null : value.Replace("'", "''");
        }

        private static bool IsSqlIdentifier(string value)
        {
            if (string.IsNullOrEmpty(value))
                return false;

            foreach (char ch in value)
            {
                // char.IsLetterOrDigit accepts any Unicode letter or digit, not only ASCII.
                if (!char.IsLetterOrDigit(ch) && ch != '_')
                    return false;
            }

            return true;
        }
    }
}

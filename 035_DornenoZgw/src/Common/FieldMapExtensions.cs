using System;
using System.Data;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.Zgw.Common.Extensions
{
    /// <summary>
    /// The field map of the ZGW API: table "fieldmap" of App.Item.GetMappingDataSet(), rows
    /// (casetype_id, zgwfield, dornenofield). casetype_id is the key of the book that holds the
    /// item, or "*" for every book; a row of the item's own book wins.
    /// </summary>
    public static class FieldMapExtensions
    {
        /// <summary>
        /// The item column mapped to the ZGW field name (case ignored); "" when none is.
        /// </summary>
        public static string FindMappedField(this IGaltaNia galtaNia, string zgwField)
        {
            if (galtaNia?.Application == null || string.IsNullOrEmpty(zgwField))
                return string.Empty;
            DataSet ds = galtaNia.Application.Item.GetMappingDataSet();
            DataTable dt = ds.Tables["fieldmap"];
            if (dt == null || !dt.Columns.Contains("zgwfield") || !dt.Columns.Contains("dornenofield"))
                return string.Empty;
            string book = galtaNia.ContainerItemKey;
            string found = string.Empty;
            foreach (DataRow dr in dt.Rows)
            {
                if (string.Compare(DornenoGlobal.ConvertNullAndTrim(dr["zgwfield"]), zgwField, StringComparison.OrdinalIgnoreCase) != 0)
                    continue;
                string caseType = dt.Columns.Contains("casetype_id") ? DornenoGlobal.ConvertNullAndTrim(dr["casetype_id"]) : "*";
                if (string.Compare(caseType, book, StringComparison.OrdinalIgnoreCase) == 0)
                    return DornenoGlobal.ConvertNullAndTrim(dr["dornenofield"]);
                if (caseType == "*" || caseType.Length == 0)
                    found = DornenoGlobal.ConvertNullAndTrim(dr["dornenofield"]);
            }
            return found;
        }
    }
}

using System;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.Zgw.Common.Extensions;
using Dorneno.Zgw.Exceptions;

namespace Dorneno.Zgw.Common
{
    /// <summary>
    /// Reading and writing item fields by their ZGW names through the field map. A name that the
    /// map does not hold but that is a column of ITEM (ITEM_CREATED, TEXT1, ...) stands for that
    /// column. "Required" means the name must map to a column (else BadRequestException); the value
    /// may still be empty.
    /// </summary>
    public static class MappersCommon
    {
        /// <summary>
        /// The item column for the ZGW field; "" when there is none.
        /// </summary>
        public static string GetDornenoFieldFromFieldMap(this IGaltaNia galtaNia, string key)
        {
            if (galtaNia?.Application == null || string.IsNullOrEmpty(key))
                return string.Empty;
            string field = galtaNia.FindMappedField(key);
            if (field.Length == 0 && galtaNia.Application.Item.IsItemField(key))
                field = key;
            return field;
        }

        /// <summary>
        /// The field's value as text (trimmed); null when the field is not mapped.
        /// </summary>
        public static string GetStringDornenoFieldValueFromFieldMap(this IGaltaNia galtaNia, string key, bool fieldIsRequired = false)
        {
            DataColumn col = MappedColumn(galtaNia, key, fieldIsRequired);
            return (col == null) ? null : DornenoGlobal.ConvertNullAndTrim(galtaNia.ItemDataRow[col]);
        }

        /// <summary>
        /// The field's value as a date; null when it is not mapped, empty or no date.
        /// </summary>
        public static DateTime? GetDateDornenoFieldValueFromFieldMap(this IGaltaNia galtaNia, string key, bool fieldIsRequired)
        {
            DataColumn col = MappedColumn(galtaNia, key, fieldIsRequired);
            if (col == null)
                return null;
            DateTime dt = DornenoGlobal.ConvertNullToDate(galtaNia.ItemDataRow[col]);
            return (dt == DateTime.MinValue) ? (DateTime?)null : dt;
        }

        /// <summary>
        /// Puts the value into the mapped field of ItemDataRow (the caller commits). An empty value
        /// (null or "") is skipped when ignoreEmpty, and null is skipped in a partial update (the
        /// field was not sent); otherwise it clears the field. Dates go into date columns as dates
        /// and into text columns as yyyy-MM-dd; enums as their names.
        /// </summary>
        public static void SetItemFieldForFieldMap(this IGaltaNia galtaNia, object value, string key, bool isPartialUpdate, bool isRequired = false, bool ignoreEmpty = true)
        {
            DataColumn col = MappedColumn(galtaNia, key, isRequired);
            if (col == null)
                return;
            bool empty = value == null || (value is string && ((string)value).Length == 0);
            if (empty && (ignoreEmpty || (isPartialUpdate && value == null)))
                return;
            galtaNia.ItemDataRow[col] = empty ? DBNull.Value : ToColumnValue(value, col);
        }

        /// <summary>
        /// The RSIN of the organisational unit that the item belongs to (its code in SALUTATION);
        /// the setting ZGWRSIN when it has none.
        /// </summary>
        public static string GetOURSINForItem(this IGaltaNia galtaNia)
        {
            string code = galtaNia.GetStringDornenoFieldValueFromFieldMap("SALUTATION");
            DataRow ou = string.IsNullOrEmpty(code) ? null : galtaNia.Application.Item.GetOrganisationalUnitRowFromCode(code, "OU_CODE", false, false);
            string rsin = (ou == null) ? string.Empty : DornenoGlobal.ConvertNullAndTrim(ou["OU_RSIN"]);
            return (rsin.Length > 0) ? rsin : galtaNia.Application.Config.GetGlobalVar("ZGWRSIN", string.Empty);
        }

        private static DataColumn MappedColumn(IGaltaNia galtaNia, string key, bool required)
        {
            string field = GetDornenoFieldFromFieldMap(galtaNia, key);
            DataRow dr = galtaNia?.ItemDataRow;
            if (field.Length == 0 || dr == null || !dr.Table.Columns.Contains(field))
            {
                if (required)
                    throw new BadRequestException($"No field is mapped to '{key}'.");
                if (field.Length > 0 && dr != null)
                    Trace.WriteLine($"ZGW field map: '{key}' maps to '{field}', which ITEM does not have.", "WARNING");
                return null;
            }
            return dr.Table.Columns[field];
        }

        private static object ToColumnValue(object value, DataColumn col)
        {
            if (value is DateTimeOffset)
                value = ((DateTimeOffset)value).DateTime;
            if (value is Enum)
                value = value.ToString();
            if (col.DataType == typeof(DateTime))
                return (value is DateTime) ? value : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            if (col.DataType == typeof(string))
            {
                string s = (value is DateTime) ? ((DateTime)value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : Convert.ToString(value, CultureInfo.InvariantCulture);
                return (col.MaxLength > 0 && s.Length > col.MaxLength) ? s.Substring(0, col.MaxLength) : s;
            }
            return Convert.ChangeType(value, col.DataType, CultureInfo.InvariantCulture);
        }
    }
}

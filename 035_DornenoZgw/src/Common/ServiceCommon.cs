using System.Collections.Generic;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;

namespace Dorneno.Zgw.Common
{
    /// <summary>
    /// Case queries that the ZGW services and mappers share.
    /// </summary>
    public static class ServiceCommon
    {
        /// <summary>
        /// True while the case has no result: its "resultaat" field is empty (or unmapped), or holds
        /// the default result of the setting ZGWDEFAULTRESULT.
        /// </summary>
        public static bool IsCaseAtEmptyOrDefaultResult(IGaltaNiaFolder galtaNia)
        {
            string result = galtaNia.GetStringDornenoFieldValueFromFieldMap("resultaat");
            if (string.IsNullOrEmpty(result))
                return true;
            string sDefault = galtaNia.Application.Config.GetGlobalVar("ZGWDEFAULTRESULT", string.Empty);
            return sDefault.Length > 0 && string.Compare(result, sDefault, true) == 0;
        }

        /// <summary>
        /// The documents linked to the case (FOLDER to DOCUMENT links), each with the relation type;
        /// with withFilesOnly only documents that have a file (BLOB child).
        /// </summary>
        public static Dictionary<IGaltaNiaDocument, string> GetLinkedInformatieObjectInfo(this IGaltaNiaFolder galtaNia, App app, bool withFilesOnly)
        {
            var result = new Dictionary<IGaltaNiaDocument, string>();
            string relType = app.Item.GetRelType("FOLDER", "DOCUMENT");
            foreach (string key in galtaNia.GetRelItemKeys("DOCUMENT", relType, true))
            {
                if (withFilesOnly && !app.Item.HasChildren(key, "BLOB"))
                    continue;
                result[(IGaltaNiaDocument)GaltaNia.GaltaNia.GetIGaltaNiaFromKey(key, app, "DOCUMENT")] = relType;
            }
            return result;
        }
    }
}

/*
 * Maps case objects to and from a stored item. Writing puts the case GUID, the object URI and the
 * runtime type name of the passed object into mapped fields. Reading requires a linked case and a
 * JSON memo, deserializes the memo into a ZaakObject, then sets its Uuid and Url from the item
 * key.
 */
using Dorneno.GaltaNia;
using Dorneno.Zgw.Common;
using Dorneno.Zgw.Zrc.Interfaces;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Dorneno.Zgw.Zrc.Mappers
{
    public static class ZaakobjectenMapper
    {
        public const string Zaak = "zaak";
        public const string ObjectUri = "object";
        public const string ObjectType = "objectType";

        public static IGaltaNia ToGaltaNia(this ZaakObject zaakDetails, IGaltaNia galtaNia, Guid zaak, bool isPartialUpdate = false)
        {
            MappersCommon.SetItemFieldForFieldMap(galtaNia, zaak.ToString(), Zaak, isPartialUpdate, ignoreEmpty: false);
            MappersCommon.SetItemFieldForFieldMap(galtaNia, zaakDetails.Object?.ToString(), ObjectUri, isPartialUpdate, ignoreEmpty: false);
            // Stores the runtime type name, so a subclass of ZaakObject records its own class name
            // rather than ZaakObject.
            MappersCommon.SetItemFieldForFieldMap(galtaNia, zaakDetails.GetType().Name, ObjectType, isPartialUpdate, ignoreEmpty: false);
            return galtaNia;
        }

        public static ZaakObject ToZaakenObject(this IGaltaNia galtaNia, DornenoApp.App app, Dictionary<string, string> uriDict)
        {
            if (string.IsNullOrEmpty(MappersCommon.GetStringDornenoFieldValueFromFieldMap(galtaNia, Zaak)))
            {
                throw new Exception("No zaak(case) is linked with zaak object, request can't process");
            }

            if (string.IsNullOrEmpty(galtaNia.Memo))
            {
                throw new Exception($"No zaak object details stored in JZD");
            }
            
            // JSON members without a matching property are ignored. Uuid and Url are then
            // overwritten, so they follow the item key and the zrcRootUri entry, which must be
            // present in the dictionary.
            var zaakObjectList = JsonConvert.DeserializeObject<ZaakObject>(galtaNia.Memo, new JsonSerializerSettings { MissingMemberHandling = MissingMemberHandling.Ignore });
            zaakObjectList.Uuid = new Guid(galtaNia.ItemKey);
            zaakObjectList.Url = Utility.BuildEntityUrl(uriDict["zrcRootUri"], zaakObjectList.Uuid, "zaakobjecten");

            return zaakObjectList;
        }
    }
}

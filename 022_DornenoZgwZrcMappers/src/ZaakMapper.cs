/*
 * Converts case items in both directions between the item store and ZGW Zaak resources. ToZaak
 * reads item columns through the field map, builds resource URLs from uriDict["zrcRootUri"] and
 * the item key, gathers related rollen, zaakobjecten, informatieobjecten and related zaken, reads
 * the geometry JSON out of the item's XmlData, and copies the remaining fields from a supplied
 * body or from the JSON in the item's Memo. ToGaltaNia goes the other way for editable fields
 * only, writing kenmerken, bronorganisatie and geometry into the item, where geometry changes also
 * commit the memo and refresh the item timestamp. The eigenschap and besluit helpers build
 * sub-resource lists. Callers must supply "zrcRootUri" in uriDict, plus "zaaktypenUrl" or
 * "brcRootUri" for the methods that read them.
 */
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Ztc;
using Dorneno.GaltaNia;
using Dorneno.Zgw.Common;
using Dorneno.Zgw.Zrc.Interfaces;
using Dorneno.Zgw.Exceptions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml;

namespace Dorneno.Zgw.Zrc.Mappers
{
    public static class ZaakMapper
    {
        #region Field Constants
        /// <summary>
        /// Keys passed to the field-map helpers, which resolve them to data row column names; they
        /// are not column names themselves unless used directly on ItemDataRow.
        /// </summary>
        public const string Omschrijving = "omschrijving";
        public const string Toelichting = "toelichting";
        public const string Startdatum = "startdatum";
        public const string Einddatum = "einddatum";
        public const string EinddatumGepland = "einddatumGepland";
        public const string UiterlijkeEinddatumAfdoening = "uiterlijkeEinddatumAfdoening";
        public const string Selectielijstklasse = "selectielijstklasse";
        public const string Status = "status";
        public const string Archiefactiedatum = "archiefactiedatum";
        public const string Resultaat = "resultaat";
        public const string Archiefnominatie = "archiefnominatie";
        public const string Vernietigen = "vernietigen";
        public const string Kenmerken = "kenmerken";
        public const string Bron = "bron";
        /// <summary>
        /// Used by GetZaakTypeUrl as the case type version id when the item sits directly in the
        /// ZTC root book.
        /// </summary>
        public const string DefaultGuid = "00000000-0000-0000-0000-000000000000";
        public const string Identificatie = "identificatie";
        public const string Registratiedatum = "ITEM_CREATED";
        /// <summary>
        /// Used both as a field-map key and, in UpdateBronorganisatie, directly as an ItemDataRow
        /// column name.
        /// </summary>
        public const string Bronorganisatie = "SALUTATION";
        public const string StartdatumBewaartermijn = "startdatumbewaartermijn";
        public const string Vertrouwelijkheidaanduiding = "vertrouweiljkheidaanduiding";

        #endregion

        #region Xmldata paths
        /// <summary>
        /// Prepended to the XPath when the geometry element is wrapped in an outer root element
        /// rather than being the document root itself.
        /// </summary>
        private const string XPATHPREFIX = "xmldata/";
        private const string ZAAKGEOMETRIEINFO = "ZAAKGEOMETRIEINFO";
        #endregion

        /// <summary>
        /// Converts DORNENO item object to Zgw Zaak object.
        /// </summary>
        /// <param name="galtaNia">GaltaNia object</param>
        /// <param name="uriDict">Dictionary with uri and guids to build URLs</param>
        /// <param name="zaakBody">Creating zaak body</param>
        /// <returns>Zaak object</returns>
        public static ZaakExpanded ToZaak(this IGaltaNiaFolder galtaNia, App app, Dictionary<string, string> uriDict, Zaak zaakBody = null)
        {
            var zaak = new ZaakExpanded();

            // The same value fills both bronorganisatie and verantwoordelijkeOrganisatie.
            var ourOIN = galtaNia.GetOURSINForItem();
            zaak.Bronorganisatie = ourOIN;
            zaak.VerantwoordelijkeOrganisatie = ourOIN;
            // ItemKey must be a GUID string; the Guid constructor throws FormatException
            // otherwise, here and in every URL built from it.
            zaak.Uuid = new Guid(galtaNia.ItemKey);
            zaak.Identificatie = galtaNia.GetStringDornenoFieldValueFromFieldMap(Identificatie, fieldIsRequired: false);
            zaak.Url = Utility.BuildEntityUrl(uriDict["zrcRootUri"], new Guid(galtaNia.ItemKey), "zaken").ToString();
            // Runs before the other fields so the identifier kenmerk is always the first entry in
            // Kenmerken.
            SetKenmerken(app, galtaNia, zaak);

            zaak.Zaaktype = GetZaakTypeUrl(galtaNia, app, uriDict);
            zaak.Omschrijving = galtaNia.GetStringDornenoFieldValueFromFieldMap(Omschrijving, fieldIsRequired: false);

            // Dates are wrapped in DateTimeOffset only when present, so a missing start date
            // leaves Startdatum at its default rather than failing.
            var startDate = galtaNia.GetDateDornenoFieldValueFromFieldMap(Startdatum, fieldIsRequired: false);
            if (startDate.HasValue)
            {
                zaak.Startdatum = new DateTimeOffset(startDate.Value);
            }
            zaak.Einddatum = galtaNia.GetDateDornenoFieldValueFromFieldMap(Einddatum, fieldIsRequired: false);
            zaak.EinddatumGepland = galtaNia.GetDateDornenoFieldValueFromFieldMap(EinddatumGepland, fieldIsRequired: false);
            zaak.UiterlijkeEinddatumAfdoening = galtaNia.GetDateDornenoFieldValueFromFieldMap(UiterlijkeEinddatumAfdoening, fieldIsRequired: false);
            zaak.Archiefactiedatum = galtaNia.GetDateDornenoFieldValueFromFieldMap(Archiefactiedatum, fieldIsRequired: false);

            // The field map gives the column name; nominatie is set only when both the mapping and
            // the column value are non-empty. The match is case-insensitive, so "Vernietigen"
            // yields vernietigen, and any other non-empty text, such as "blijvendbewaren", yields
            // blijvend_bewaren.
            var archiefnominatieStr = galtaNia.GetDornenoFieldFromFieldMap(Archiefnominatie);
            if (!string.IsNullOrEmpty(archiefnominatieStr) && !string.IsNullOrEmpty(galtaNia.ItemDataRow[archiefnominatieStr]?.ToString()))
            {
                zaak.Archiefnominatie = string.Compare(galtaNia.ItemDataRow[archiefnominatieStr].ToString(), Vernietigen, true) == 0 ?
                 (ZaakArchiefnominatie?)ZaakArchiefnominatie.vernietigen : (ZaakArchiefnominatie?)ZaakArchiefnominatie.blijvend_bewaren;
            }


            // Registratiedatum is the only date read with fieldIsRequired true.
            var registratieDate = galtaNia.GetDateDornenoFieldValueFromFieldMap(Registratiedatum, fieldIsRequired: true);
            if (registratieDate.HasValue)
            {
                zaak.Registratiedatum = new DateTimeOffset(registratieDate.Value);
            }

            // Status is always set to the statussen URL keyed by the case's own key, whatever the
            // actual status is.
            zaak.Status = Utility.BuildEntityUrl(uriDict["zrcRootUri"], new Guid(galtaNia.ItemKey), "statussen");

            // A resultaat URL is exposed only when the case is not at an empty or default result;
            // otherwise Resultaat is left unset.
            if (!ServiceCommon.IsCaseAtEmptyOrDefaultResult(galtaNia))
            {
                zaak.Resultaat = Utility.BuildEntityUrl(uriDict["zrcRootUri"], new Guid(galtaNia.ItemKey), "resultaten");
            }

            var starttermijnDate = galtaNia.GetDateDornenoFieldValueFromFieldMap(StartdatumBewaartermijn, fieldIsRequired: false);
            if (starttermijnDate.HasValue)
            {
                zaak.StartdatumBewaartermijn = new DateTimeOffset(starttermijnDate.Value);
            }
            var vertrouwelijkheidaanDuidingDornenoFieldName = galtaNia.GetDornenoFieldFromFieldMap(Vertrouwelijkheidaanduiding);
            if (!string.IsNullOrEmpty(vertrouwelijkheidaanDuidingDornenoFieldName))
            {
                // Spaces become underscores before a case-insensitive enum parse, so "Zaak
                // vertrouwelijk" is tried as "Zaak_vertrouwelijk". Text that does not parse falls
                // back to openbaar. When no column is mapped, the property is left untouched.
                var isParsed = Enum.TryParse(galtaNia.ItemDataRow[vertrouwelijkheidaanDuidingDornenoFieldName].ToString().Replace(' ', '_'), true, out ZaakVertrouwelijkheidaanduiding vertrouwelijkheidaanDuidingEnumValue);
                zaak.Vertrouwelijkheidaanduiding = isParsed ? vertrouwelijkheidaanDuidingEnumValue : ZaakVertrouwelijkheidaanduiding.openbaar;
            }

            // Roles come from related ADDRESS items and zaakobjecten from related COBJECT items;
            // each related key becomes one URL.
            zaak.Rollen = FetchRelatedPropertiesList(galtaNia, uriDict, "rollen");
            zaak.Zaakobjecten = FetchRelatedPropertiesList(galtaNia, uriDict, "zaakobjecten");
            zaak.Zaakinformatieobjecten = FetchZaakInformatieObjecten(app, galtaNia, uriDict["zrcRootUri"]);
            
            // Resets RelevanteAndereZaken first, so a zaak with no container, sub or main case
            // keeps it null rather than empty.
            AddRelevanteAndereZaken(galtaNia, zaak, uriDict);
                      
            zaak.Zaakgeometrie = GetZaakGeometrie(galtaNia);

            // An explicit body takes precedence; otherwise the JSON stored in the item's Memo is
            // deserialized. If both are absent, every field below falls back to its default or
            // null.
            zaakBody = zaakBody ?? Utility.DeserializeObject<Zaak>(galtaNia.Memo);
            zaak.Toelichting = zaakBody?.Toelichting ?? string.Empty;
            zaak.Archiefstatus = zaakBody?.Archiefstatus ?? ZaakArchiefstatus.Nog_te_archiveren;
            zaak.Betalingsindicatie = zaakBody?.Betalingsindicatie ?? ZaakBetalingsindicatie.Nvt;
            zaak.BetalingsindicatieWeergave = String.Empty;
            zaak.Communicatiekanaal = zaakBody?.Communicatiekanaal ?? null;
            zaak.Deelzaken = new List<Uri>(); // null is not allowed here, therefore pre-initialization with Empty collection
            zaak.Eigenschappen = new List<Uri>(); // null is not allowed here, therefore pre-initialization with Empty collection
            zaak.Hoofdzaak = zaakBody?.Hoofdzaak ?? null;
            zaak.LaatsteBetaaldatum = zaakBody?.LaatsteBetaaldatum ?? null;
            zaak.Opschorting = zaakBody?.Opschorting ?? null;
            zaak.ProductenOfDiensten = zaakBody?.ProductenOfDiensten ?? null;
            zaak.Publicatiedatum = zaakBody?.Publicatiedatum ?? null;
            zaak.Verlenging = zaakBody?.Verlenging ?? null;
            zaak.Processobjectaard = zaakBody?.Processobjectaard ?? null;
            zaak.Processobject = zaakBody?.Processobject ?? null;
            zaak.OpdrachtgevendeOrganisatie = zaakBody?.OpdrachtgevendeOrganisatie ?? null;

            return zaak;
        }

        private static List<Uri> FetchRelatedPropertiesList(IGaltaNiaFolder galtaNia, Dictionary<string, string> uriDict, string propertyType)
        {
            // propertyType both selects the relation to query and becomes the URL segment, so both
            // must stay in step.
            var properties = new List<Uri>();

            string[] relatedItemKeys;

            switch (propertyType)
            {
                case "rollen":
                    relatedItemKeys = galtaNia.GetRelItemKeys("ADDRESS", "ADDRESSFOLD");
                    break;
                case "zaakobjecten":
                    relatedItemKeys = galtaNia.GetRelItemKeys("COBJECT", "COBJECTFOLD");
                    break;
                default:
                    // Unknown property types yield an empty list instead of throwing.
                    return new List<Uri>();
            }

            if (relatedItemKeys != null && relatedItemKeys.Length != 0)
            {
                foreach (var itemKey in relatedItemKeys)
                {
                    // Each related key must parse as a GUID, or the whole mapping throws.
                    properties.Add(Utility.BuildEntityUrl(uriDict["zrcRootUri"], new Guid(itemKey), propertyType));
                }
            }
            
            return properties;
        }

        private static List<Uri> FetchZaakInformatieObjecten(App app, IGaltaNiaFolder galtaNia, string zrcRootUri)
        {
            List<Uri> zios = new List<Uri>();
            
            // Only the ItemKey of each dictionary key is used; the values returned alongside are
            // ignored here.
            var keys = ServiceCommon.GetLinkedInformatieObjectInfo(galtaNia, app, true)
                                                    .Keys.Select(k => k.ItemKey);
            if (keys != null)
            {
                foreach (var key in keys)
                {
                    // Informatieobject links are built under zrcRootUri with the linked item's
                    // key, not the document's own key.
                    zios.Add(Utility.BuildEntityUrl(zrcRootUri, new Guid(key), "zaakinformatieobjecten"));
                }
            }

            return zios;
        }

        private static JObject GetZaakGeometrie(IGaltaNia galtaNia)
        {
            if (galtaNia == null)
                return null;

            var xmldata = galtaNia.XmlData;

            // A cheap text search skips XML parsing entirely when no geometry element can be
            // present.
            if (string.IsNullOrEmpty(xmldata) || xmldata.IndexOf('<' + ZAAKGEOMETRIEINFO) == -1)
                return null;

            XmlDocument xmldoc = new XmlDocument();
            // LoadXml throws XmlException on malformed XmlData; the error is not caught here.
            xmldoc.LoadXml(xmldata);

            // Two stored layouts are supported: the geometry element as root, for example
            // "<ZAAKGEOMETRIEINFO>…", giving the XPath "ZAAKGEOMETRIEINFO", or wrapped as
            // "<xmldata><ZAAKGEOMETRIEINFO>…</ZAAKGEOMETRIEINFO></xmldata>", giving
            // "xmldata/ZAAKGEOMETRIEINFO".
            string xpathPrefix = xmldata.StartsWith('<' + ZAAKGEOMETRIEINFO) ? string.Empty : XPATHPREFIX;
            XmlNode zaakgeometrieNode = xmldoc.SelectSingleNode(xpathPrefix + ZAAKGEOMETRIEINFO);

            if (zaakgeometrieNode == null || string.IsNullOrEmpty(zaakgeometrieNode.InnerText))
                return null;

            // The element text must be a JSON object; JObject.Parse throws on arrays, scalars or
            // invalid JSON.
            return JObject.Parse(zaakgeometrieNode.InnerText);
        }

        /// <summary>
        /// Updates the inner collection of zaak relevante (o.a.) zaken based on the specified relations
        /// </summary>
        /// <param name="relItemKeys">List of relation item keys</param>
        /// <param name="zaak">Zaak object</param>
        /// <param name="relevanteZaakAardRelatie">Identifies how the case is related to the main / other case</param>
        private static void MapRelevanteAndereZaken(string[] relItemKeys, Zaak zaak, RelevanteZaakAardRelatie relevanteZaakAardRelatie, Dictionary<string, string> uriDict)
        {
            // Appends to any existing list rather than replacing it. The list is created lazily,
            // so it stays null when every call passes no keys.
            RelevanteZaak relevanteZaak = null;
            if (relItemKeys != null && relItemKeys.Any())
            {
                if (zaak.RelevanteAndereZaken == null)
                    zaak.RelevanteAndereZaken = new List<RelevanteZaak>();

                foreach (string relatedItemKey in relItemKeys)
                {                    
                    relevanteZaak = new RelevanteZaak();
                    // Every related zaak is referenced by a zaken URL built from its own item key,
                    // whichever relation it came from.
                    relevanteZaak.Url = Utility.BuildEntityUrl(uriDict["zrcRootUri"], new Guid(relatedItemKey), "zaken");
                    relevanteZaak.AardRelatie = relevanteZaakAardRelatie;
                    zaak.RelevanteAndereZaken.Add(relevanteZaak);
                }
            }
        }

        /// <summary>
        /// Adds all kinds of RelevanteAndereZaken: ZaakContainerFolder, SubZaak and HoofdZaak (AardRelatie)
        /// </summary>
        private static void AddRelevanteAndereZaken(IGaltaNiaFolder galtaNia, ZaakResponse zaak, Dictionary<string, string> uriDict)
        {
            // Cleared first so the three calls below build the list from scratch; entries appear
            // in container, subzaak, hoofdzaak order.
            zaak.RelevanteAndereZaken = null;

            //Get containing folder of the Zaak.
            var relItemKeys = galtaNia.GetRelItemKeys("FOLDER", "FOLDERFOLD");

            MapRelevanteAndereZaken(relItemKeys, zaak, RelevanteZaakAardRelatie.container, uriDict);

            //Get related sub-zaken (children) of the Zaak.
            relItemKeys = galtaNia.GetRelItemKeys("FOLDER", "FOLDERFOLDEREQU");
            
            MapRelevanteAndereZaken(relItemKeys, zaak, RelevanteZaakAardRelatie.subzaak, uriDict);
            

            //Get related main zaak (parent) of the case Zaak.
            relItemKeys = galtaNia.GetRelItemKeys("FOLDER", "FOLDERFOLD", getRelatedToItems: true);

            // Same relation type as the container lookup, but with getRelatedToItems true, so the
            // relation is followed in the opposite direction.
            MapRelevanteAndereZaken(relItemKeys, zaak, RelevanteZaakAardRelatie.hoofdzaak, uriDict);
        }

        /// <summary>
        /// Convert to Dorneno item object(only for editable fields) 
        /// </summary>
        /// <param name="zaakDetails">Zaak model object</param>
        public static IGaltaNia ToGaltaNia(this Zaak zaakDetails, IGaltaNia galtaNia, bool isPartialUpdate)
        {
            // An empty Bronorganisatie in the payload leaves the stored organisation unchanged.
            if (!string.IsNullOrEmpty(zaakDetails.Bronorganisatie))
            {
                UpdateBronorganisatie(galtaNia, zaakDetails);
            }

            galtaNia.SetItemFieldForFieldMap(zaakDetails.Omschrijving, Omschrijving, isPartialUpdate);
            galtaNia.SetItemFieldForFieldMap(zaakDetails.Startdatum, Startdatum, isPartialUpdate);
            galtaNia.SetItemFieldForFieldMap(zaakDetails.EinddatumGepland, EinddatumGepland, isPartialUpdate);
            galtaNia.SetItemFieldForFieldMap(zaakDetails.UiterlijkeEinddatumAfdoening, UiterlijkeEinddatumAfdoening, isPartialUpdate);
            galtaNia.SetItemFieldForFieldMap(zaakDetails.Archiefactiedatum, Archiefactiedatum, isPartialUpdate);
            // Underscores are stripped and the name lowercased, so blijvend_bewaren is stored as
            // "blijvendbewaren" and vernietigen as "vernietigen"; ToZaak reads these back to the
            // same enum values.
            galtaNia.SetItemFieldForFieldMap(zaakDetails.Archiefnominatie.ToString().Replace("_", string.Empty).ToLower(), Archiefnominatie, isPartialUpdate);
            // Registratiedatum is the one field written with isRequired true.
            galtaNia.SetItemFieldForFieldMap(zaakDetails.Registratiedatum, Registratiedatum, isPartialUpdate, isRequired: true);
            galtaNia.SetItemFieldForFieldMap(zaakDetails.StartdatumBewaartermijn, StartdatumBewaartermijn, isPartialUpdate);
            UpdateKenmerken(galtaNia, zaakDetails, isPartialUpdate);
            
            // A full update always rewrites the geometry, including when it is null. A partial
            // update touches it only when a geometry is supplied.
            if (zaakDetails.Zaakgeometrie != null || !isPartialUpdate)
            {
                InsertOrUpdateZaakGeometrie(galtaNia, zaakDetails.Zaakgeometrie);
            }

            return galtaNia;
        }

        private static void InsertOrUpdateZaakGeometrie(IGaltaNia galtaNia, JObject zaakgeometrie)
        {
            if (galtaNia == null)
                return;

            var xmldata = galtaNia.XmlData;
            // Mirrors the layout detection in GetZaakGeometrie so the node is found in the same
            // place it is read from.
            var xpathPreFix = !string.IsNullOrEmpty(xmldata) && xmldata.StartsWith('<' + ZAAKGEOMETRIEINFO) ? string.Empty : XPATHPREFIX;

            if (string.IsNullOrEmpty(xmldata))
            {
                // With no XmlData at all, a bare geometry element becomes the root; clearing the
                // prefix makes the XPath select that root itself.
                xmldata = $"<{ZAAKGEOMETRIEINFO}/>";
                xpathPreFix = string.Empty;
            }

            XmlDocument xmldoc = new XmlDocument();
            xmldoc.LoadXml(xmldata);

            XmlNode zaakgeometrieNode = xmldoc.SelectSingleNode(xpathPreFix + ZAAKGEOMETRIEINFO);

            if (zaakgeometrieNode == null)
            {
                // When the element is missing, it is appended under whatever the current root
                // element is, so it lands inside an existing wrapper.
                zaakgeometrieNode = xmldoc.CreateElement(ZAAKGEOMETRIEINFO);
                xmldoc.DocumentElement.AppendChild(zaakgeometrieNode);
            }

            // Stored as compact single-line JSON; a null geometry assigns null, so no JSON text is
            // written.
            zaakgeometrieNode.InnerText = zaakgeometrie?.ToString(Newtonsoft.Json.Formatting.None);

            // A document with the geometry node as its root stores the node itself.
            // Otherwise only the children of the root are stored, not the root element
            // itself.
            string newXmlData = xpathPreFix.Length > 0 ? xmldoc.DocumentElement.InnerXml : zaakgeometrieNode.OuterXml;

            // XmlData is assigned before CommitMemo so the commit sees the new geometry, and the
            // timestamp column is refreshed afterwards.
            galtaNia.XmlData = newXmlData;
            galtaNia.CommitMemo();
            galtaNia.ItemDataRow["ITEM_TIMESTAMP"] = DornenoGlobal.TimestampString();
        }
        
        private static void UpdateBronorganisatie(IGaltaNia galtaNia, Zaak zaakDetails)
        {
            // An organisation already stored on the item is never overwritten; the payload value
            // is only used to fill an empty field.
            if (!string.IsNullOrEmpty(galtaNia.GetStringDornenoFieldValueFromFieldMap(Bronorganisatie, fieldIsRequired: true)))
            {
                return;
            }

            //Extract and set the org code based on the user OIN.
            var owningOrganisationalUnitRow = galtaNia.Application.Item.GetOrganisationalUnitRowFromCode(zaakDetails.Bronorganisatie, "OU_RSIN", false, false);

            if (owningOrganisationalUnitRow == null)
            {
                // Surfaces as a bad request when no organisational unit has that RSIN.
                throw new BadRequestException($"Bronorganisatie : {zaakDetails.Bronorganisatie} is not a valid value to process.");
            }

            galtaNia.ItemDataRow[Bronorganisatie] = owningOrganisationalUnitRow["OU_CODE"];
        }

        public static string GetZaakTypeUrl(IGaltaNiaFolder galtaNia, App app, Dictionary<string, string> uriDict)
        {
            string zaaktypeUrl = string.Empty;

            // A non-existent item gets an empty zaaktype URL instead of a lookup.
            if (galtaNia != null && !galtaNia.Exists)
            {
                return zaaktypeUrl;
            }

            var selectedCaseTypeVersionId = string.Empty;
            var ztcInfo = ZtcCommon.GetZtcCaseTypeInfo(galtaNia);

            // Case-insensitive comparison; items directly inside the ZTC root book use DefaultGuid
            // as their version id even when case type info exists.
            if (string.Compare(galtaNia.ContainerItemKey, app.Config.ZtcRootBookKey, true) == 0)
            {
                selectedCaseTypeVersionId = DefaultGuid;
            }
            else
            {
                if (ztcInfo != null)
                {
                    selectedCaseTypeVersionId = ztcInfo.CaseType.VersionId;
                }
            }

            // With no root-book match and no case type info, the version id stays empty and an
            // empty string is returned.
            if(!string.IsNullOrEmpty( selectedCaseTypeVersionId))
                zaaktypeUrl = Utility.BuildEntityUrl(uriDict["zaaktypenUrl"], new Guid(selectedCaseTypeVersionId), "zaaktypen").ToString();

            return zaaktypeUrl;
        }

        private static void UpdateKenmerken(IGaltaNia galtaNia, Zaak zaakDetails, bool isPartialUpdate)
        {
            var bronDornenoField = galtaNia.GetDornenoFieldFromFieldMap(Bron);
            var kenmerkenDornenoField = galtaNia.GetDornenoFieldFromFieldMap(Kenmerken);

            // Kenmerken are written only when both the bron and kenmerk fields are mapped;
            // otherwise the payload's kenmerken are ignored.
            if(string.IsNullOrEmpty(bronDornenoField) || string.IsNullOrEmpty(kenmerkenDornenoField))
            {
                return;
            }

            //Search for the first kenmerken value in the zaak payload that is not a ZGW identifier (i.e. is not 'MijnZaken#')
            var zaakKenmerkIndex = 0;
            var kenmerkValue = string.Empty;
            var bronValue = string.Empty;
            var isValid = false;
            // When Kenmerken is null, the lifted comparison is false and the loop does not run.
            // For [ {Bron: identifier mark, Kenmerk: "Z1"}, {Bron: "crm", Kenmerk: "42"} ], the
            // first entry is skipped and bron "crm" with kenmerk "42" is chosen.
            while (zaakKenmerkIndex < zaakDetails.Kenmerken?.Count)
            {
                if (string.Compare(zaakDetails.Kenmerken[zaakKenmerkIndex].Bron, galtaNia.Application.Config.ZgwKenmerkWithMark, true) != 0)
                {
                    //Found a valid kenmerken value to be stored on the zaak.
                    bronValue = zaakDetails.Kenmerken[zaakKenmerkIndex].Bron;
                    kenmerkValue = zaakDetails.Kenmerken[zaakKenmerkIndex].Kenmerk;
                    isValid = true;
                    break;
                }
                zaakKenmerkIndex++;
            }

            if (isPartialUpdate)
            {
                if (isValid) // For patch case, kenmerken field is updated only when one or more kenmerken other than ZGW identifier is specified.
                {
                    SetValuesMappedWithKenmerkenFields(galtaNia, kenmerkenDornenoField, kenmerkValue, bronDornenoField, bronValue);
                }
            }
            else
            {
                // A full update writes even when nothing valid was found, which stores empty
                // strings and clears both columns.
                SetValuesMappedWithKenmerkenFields(galtaNia, kenmerkenDornenoField, kenmerkValue, bronDornenoField, bronValue);
            }
        }

        private static void SetValuesMappedWithKenmerkenFields(IGaltaNia galtaNia, string kenmerkfield, string kenmerkValue, string bronField, string bronValue)
        {
            // Writes straight to the resolved columns, bypassing the field-map setter used for the
            // other fields.
            galtaNia.ItemDataRow[kenmerkfield] = kenmerkValue;
            galtaNia.ItemDataRow[bronField] = bronValue;
        }

        private static void SetKenmerken(App app, IGaltaNiaFolder galtaNia, Zaak zaak)
        {
            // Rebuilt from scratch; the first entry always carries identificatie under the
            // configured identifier bron.
            zaak.Kenmerken = new List<ZaakKenmerk>();
            var zgwIdentifiersKenmerk = new ZaakKenmerk();
            zgwIdentifiersKenmerk.Kenmerk = galtaNia.GetStringDornenoFieldValueFromFieldMap(Identificatie, fieldIsRequired: false);
            zgwIdentifiersKenmerk.Bron = app.Config.ZgwKenmerkWithMark;
            zaak.Kenmerken.Add(zgwIdentifiersKenmerk);

            var bron = galtaNia.GetStringDornenoFieldValueFromFieldMap(Bron, fieldIsRequired: false);
            var kenmerk = galtaNia.GetStringDornenoFieldValueFromFieldMap(Kenmerken, fieldIsRequired: false);

            // A second kenmerk is added only when both values exist and its bron is not the
            // identifier bron. This is the same filter UpdateKenmerken applies, so the identifier
            // entry is not stored back as a regular kenmerk.
            if (!string.IsNullOrEmpty(kenmerk) && !string.IsNullOrEmpty(bron) && 
                string.Compare(bron, app.Config.ZgwKenmerkWithMark, true) != 0)
            {
                zaak.Kenmerken.Add(new ZaakKenmerk { Kenmerk = kenmerk, Bron = bron });
            }
        }

        /// <summary>
        /// Get zaak eigenschap object from ZtcInfo property
        /// </summary>
        /// <param name="galtaNiaFolder"> galtaNiaFolder</param>
        /// <param name="caseTypeProperty">CaseType Property</param>
        /// <param name="uriDict">URI items Dictionary</param>
        /// <returns></returns>
        public static ZaakEigenschap ToZaakEigenschap(this IGaltaNiaFolder galtaNiaFolder, CaseTypeProperty caseTypeProperty, Dictionary<string, string> uriDict)
        {
            var zaakEigenschap = new ZaakEigenschap();
            // The property's VersionId serves as the sub-resource id, the Uuid, and (below) the
            // field-map key for its value, so it must be a GUID string.
            zaakEigenschap.Url = Utility.BuildEntityUrl(uriDict["zrcRootUri"], new Guid(galtaNiaFolder.ItemKey), "zaken", "zaakeigenschappen/" + caseTypeProperty.VersionId);
            zaakEigenschap.Uuid = new Guid(caseTypeProperty.VersionId);
            zaakEigenschap.Zaak = Utility.BuildEntityUrl(uriDict["zrcRootUri"], new Guid(galtaNiaFolder.ItemKey), "zaken");
            // The eigenschap URL points into the catalogue under zaaktypenUrl and uses PropertyId,
            // not VersionId.
            zaakEigenschap.Eigenschap = DornenoGlobal.ConvertNullAndTrim(Utility.BuildEntityUrl(uriDict["zaaktypenUrl"], new Guid(caseTypeProperty.PropertyId), "eigenschappen"));
            zaakEigenschap.Naam = caseTypeProperty.Name;
            zaakEigenschap.Waarde = galtaNiaFolder.GetStringDornenoFieldValueFromFieldMap(caseTypeProperty.VersionId, fieldIsRequired: false);
            return zaakEigenschap;
        }

        /// <summary>
        /// Convert Ztc Properties to zaak eigenschap object
        /// </summary>
        /// <param name="galtaNiaFolder">GaltaNiaFolder</param>
        /// <param name="caseTypeProperties">caseTypeProperties</param>
        /// <param name="uriDict">URI items Dictionary</param>
        /// <returns>Zaak eigenschap objects list</returns>
        public static List<ZaakEigenschap> ToListZaakEigenschap(this IGaltaNiaFolder galtaNiaFolder, CaseTypeProperty[] caseTypeProperties, Dictionary<string, string> uriDict)
        {
            var response = new List<ZaakEigenschap>();
            // Null or empty input returns an empty list; otherwise one eigenschap is produced per
            // property, in input order.
            if (caseTypeProperties == null || !caseTypeProperties.Any())
            {
                return response;
            }

            foreach (var caseTypeProperty in caseTypeProperties)
            {
                response.Add(ToZaakEigenschap(galtaNiaFolder, caseTypeProperty, uriDict));
            }
            return response;
        }

        /// <summary>
        /// Get Zaak besluit from decisionKey
        /// </summary>
        /// <param name="galtaNiaFolder">GaltaNiaFolder</param>
        /// <param name="decisionKey">decisionKey</param>
        /// <param name="uriDict">URI items Dictionary</param>
        /// <returns>Zaak besluit object</returns>
        public static ZaakBesluit ToZaakBesluit(this IGaltaNiaFolder galtaNiaFolder, string decisionKey, Dictionary<string, string> uriDict)
        {
            var zaakBesluit = new ZaakBesluit();
            // decisionKey must be a GUID string; it appears both in the zaak-scoped URL under
            // zrcRootUri and in the besluit URL under brcRootUri.
            zaakBesluit.Url = Utility.BuildEntityUrl(uriDict["zrcRootUri"], new Guid(galtaNiaFolder.ItemKey), "zaken", "besluiten", DornenoGlobal.ConvertNullAndTrim(new Guid(decisionKey)));
            zaakBesluit.Uuid = new Guid(decisionKey);
            zaakBesluit.Besluit = Utility.BuildEntityUrl(uriDict["brcRootUri"], new Guid(decisionKey), "besluiten");
            return zaakBesluit;
        }

        /// <summary>
        /// Convert decisions to zaak besluit object
        /// </summary>
        /// <param name="galtaNiaFolder">GaltaNiaFolder</param>
        /// <param name="decisionKeys">decisionKeys</param>
        /// <param name="uriDict">URI items Dictionary</param>
        /// <returns>List of Zaak besluit</returns>
        public static List<ZaakBesluit> ToZaakBesluitList(this IGaltaNiaFolder galtaNiaFolder, string[] decisionKeys, Dictionary<string, string> uriDict)
        {
            var response = new List<ZaakBesluit>();
            // Null input yields an empty list; each key maps to one besluit in input order.
            if (decisionKeys == null)
            {
                return response;
            }

            foreach (var decisionKey in decisionKeys)
            {
                response.Add(ToZaakBesluit(galtaNiaFolder, decisionKey, uriDict));
            }
            return response;
        }

    }
}

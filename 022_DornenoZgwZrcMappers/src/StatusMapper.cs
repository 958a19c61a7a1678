/*
 * Builds a ZGW status resource for a case folder. The folder's status field text is matched,
 * ignoring case, against the status descriptions of its case type, and the matched status supplies
 * the status-type URL. The date the status was set comes from the newest titled step of the first
 * linked workflow instance when that step's title equals the current status. Otherwise it comes
 * from the folder's audit trail, and it stays DateTimeOffset.MinValue when neither source gives a
 * date. Linked information objects become zaakinformatieobjecten URLs, and the list response wraps
 * the single status.
 */
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Ztc;
using Dorneno.GaltaNia;
using Dorneno.Zgw.Common;
using Dorneno.Zgw.Exceptions;
using Dorneno.Zgw.Zrc.Interfaces;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;

namespace Dorneno.Zgw.Zrc.Mappers
{
    public static class StatusMapper
    {
        private const string TITLE = "TITLE";

        public static StatusExpanded ToStatus(this IGaltaNiaFolder galtaNia, DornenoApp.App app, Dictionary<string, string> zgwUriDict, string statusZtcId = null)
        {
            var zaakId = new Guid(galtaNia.ItemKey);
            string currentStatus = MappersCommon.GetStringDornenoFieldValueFromFieldMap(galtaNia, Constants.FieldMapStatus);
            var caseTypeInfo = galtaNia.GetZtcCaseTypeInfo();
            // Takes the first status whose description equals the folder's status text, ignoring
            // case. A null anywhere in the case type chain leaves the result null, and the next
            // check turns that into a BadRequestException.
            var currentZtcCaseTypeStatus = caseTypeInfo?.CaseType?.CaseTypeStatusses?.Statusses?.FirstOrDefault(r => string.Compare(currentStatus, r.Description, true) == 0);
            if (currentZtcCaseTypeStatus == null)
            {
                throw new BadRequestException("Status not found");
            }

            // When a status type id is passed, it must equal the matched status's id, ignoring
            // case. A request naming another status type of the same case type is rejected, not
            // answered.
            if (!string.IsNullOrEmpty(statusZtcId))
            {
                if (string.Compare(currentZtcCaseTypeStatus.StatusId, statusZtcId, ignoreCase: true) != 0)
                {
                    throw new BadRequestException("Status not found for case with passed Status Catalog API");
                }
            }

            var status = new StatusExpanded
            {
                Url = Utility.BuildEntityUrl(zgwUriDict[Constants.UriDictZrcRootUri], zaakId, Constants.ZrcResponseZaken, Constants.ZrcResponseStatus),
                Uuid = new Guid(galtaNia.ItemKey),
                Zaak = DornenoGlobal.ConvertNullAndTrim(Utility.BuildEntityUrl(zgwUriDict[Constants.UriDictZrcRootUri], zaakId, Constants.ZrcResponseZaken)),
                Statustype = DornenoGlobal.ConvertNullAndTrim(Utility.BuildEntityUrl(zgwUriDict[Constants.UriDictZaaktypenUri], new Guid(currentZtcCaseTypeStatus.StatusId), Constants.ZtcResponseStatustype)),
            };
            SetDatumStatusGezet(status, galtaNia, currentStatus);

            // True only when the current status is the last entry in the case type's status list.
            // For example, statuses [Ontvangen, Afgerond] with the status text "afgerond" give
            // true.
            status.IndicatieLaatstGezetteStatus = string.Compare(caseTypeInfo?.CaseType?.CaseTypeStatusses?.Statusses?.LastOrDefault()?.Description, currentStatus, ignoreCase: true) == 0;
            SetZaakInformatieObjecten(app, status, galtaNia, caseTypeInfo, zgwUriDict[Constants.UriDictZrcRootUri]);
            return status;
        }

        /// <summary>
        /// Adds one zaakinformatieobjecten URL per linked information object, built from that
        /// object's item key. Nothing is added when the case type info is null.
        /// </summary>
        private static void SetZaakInformatieObjecten(DornenoApp.App app, Status status, IGaltaNiaFolder galtaNia, ZtcInfo caseTypeInfo, string zrcRootUri)
        {
            if (caseTypeInfo != null)
            {
                var fileTransferInfo = galtaNia.GetLinkedInformatieObjectInfo(app, true).Keys.Select(k => k.ItemKey);
                if (fileTransferInfo != null)
                {
                    foreach (var iOItemKey in fileTransferInfo)
                    {
                        status.Zaakinformatieobjecten.Add(Utility.BuildEntityUrl(zrcRootUri, new Guid(iOItemKey), "zaakinformatieobjecten"));
                    }
                }
            }
        }

        private static void SetDatumStatusGezet(Status status,IGaltaNiaFolder galtaNia,string currentStatus)
        {
            // Finds the folder-to-workflow-instance relation type and the workflow instances
            // linked through it. Only the first linked instance is consulted.
            var relTypeWF = ((IGaltaNia)galtaNia).Application.Item.GetRelType("FOLDER", "WORKFLOWINSTANCE");
            var relItemWF = ((IGaltaNia)galtaNia).GetRelItemKeys("WORKFLOWINSTANCE", relTypeWF, true);
            if (relItemWF != null && relItemWF.Any())
            {
                var wfi = (IGaltaNiaWFInstance)GaltaNia.GaltaNia.GetIGaltaNiaFromKey(DornenoGlobal.ConvertNullAndTrim(relItemWF[0]),
                    ((IGaltaNia)galtaNia).Application, "WORKFLOWINSTANCE");
                // Descending sequence puts the latest step in the first row; the filter skips
                // untitled steps. An empty result falls back to the audit trail.
                wfi.OrderBy = "IT_SEQUENCE DESC";
                wfi.Filter.AddFilter(TITLE, "IS NOT NULL");
                var wfRows = wfi.GetVisibleWorkflowLinkInstances(false).Tables[0].Rows;
                var wfrc = wfRows.Count > 0 ? wfRows[0] : null;

                // The newest titled step is used only when its title equals the current status,
                // ignoring case, and its ITEM_CREATED becomes the date. In every other case the
                // audit trail is searched instead.
                if (wfrc != null && string.Compare(DornenoGlobal.ConvertNullAndTrim(wfrc[TITLE]), currentStatus, true) == 0)
                {
                    status.DatumStatusGezet = new DateTimeOffset(DornenoGlobal.ConvertNullToDate(wfrc["ITEM_CREATED"]));
                }
                else
                {
                    status.DatumStatusGezet = GetDatumStatusGezetFromAuditHistory(galtaNia, currentStatus);
                }
            }
            else
            {
                status.DatumStatusGezet = GetDatumStatusGezetFromAuditHistory(galtaNia, currentStatus);
            }
        }
        /// <summary>
        /// Scans the folder's audit records for modifications that set the status field to the
        /// current status. Any failure, including missing audit data, a missing AUDIT_RECORD table
        /// or a null status field, is written to the trace. The date found up to that point, or
        /// DateTimeOffset.MinValue, is then returned.
        /// </summary>
        private static DateTimeOffset GetDatumStatusGezetFromAuditHistory(IGaltaNiaFolder galtaNia,string currentStatus)
        {
            DateTimeOffset dateTimeOffset = DateTimeOffset.MinValue;
            try
            {
                var statusField = galtaNia.GetDornenoFieldFromFieldMap("status");

                var folderAudit = galtaNia.Application.Audit.GetItemAuditDataFolderTab(galtaNia.ItemKey);
                if (folderAudit == null)
                {
                    throw new Exception($"Unable to fetch DatumStatusGezet for item with key : '{galtaNia.ItemKey}' " +
                        $"since Audit Info is not present / Audit is disabled");
                }
                // Loading the audit XML into a DataSet turns each AUDIT_RECORD element into a row
                // of a table with that name.
                StringReader sr = new StringReader(folderAudit.InnerXml);
                DataSet folderAuditDataSet = new DataSet();
                folderAuditDataSet.ReadXml(sr);

                if (folderAuditDataSet != null)
                {
                    foreach (DataRow row in folderAuditDataSet.Tables["AUDIT_RECORD"].Rows)
                    {
                        string changes = DornenoGlobal.ConvertNullAndTrim(row["CHANGES"]);

                        if (string.Compare(DornenoGlobal.ConvertNullAndTrim(row["AUDIT_TYPE"]), "AUDIT_MODIFY") == 0
                            && changes.Length > 0
                            && changes.IndexOf(statusField) >= 0)
                        {
                            // CHANGES holds field=value entries separated by the 0x01 character,
                            // and the first entry that mentions the status field is split. For
                            // example, "status = Afgerond" gives ["status", "Afgerond"]. An entry
                            // without '=' yields null, and indexing that null ends the scan
                            // through the catch.
                            string[] fieldValuePair = GetFieldValuePair(
                                changes.Split(new char[] { (char)0x01 }).Where(s => s.IndexOf(statusField) >= 0).FirstOrDefault());
                            if (string.Compare(fieldValuePair[1], currentStatus, ignoreCase: true) == 0
                                && string.Compare(fieldValuePair[0], statusField, ignoreCase: true) == 0)
                            {
                                // Later matching rows overwrite earlier ones, so the result is the
                                // last matching record in the order the audit data lists them.
                                dateTimeOffset = new DateTimeOffset(DornenoGlobal.ConvertNullToDate(row["DATE_TIME"]));
                            }
                        }
                    }
                }
                else
                {
                    throw new Exception($"Some error occured while fetching DatumStatusGezet for item with key : '{galtaNia.ItemKey}' from Audit history.");
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex, "ERROR");
            }
            return dateTimeOffset;
        }

        /// <summary>
        /// Splits at the first '=' only, so a value may itself contain '='. Returns null for empty
        /// input, when '=' is missing, or when it is the first character.
        /// </summary>
        private static string[] GetFieldValuePair(string sChange)
        {
            if (!string.IsNullOrEmpty(sChange))
            {
                int nIndex = sChange.IndexOf('=');
                if (nIndex > 0)
                {
                    return new string[] { sChange.Substring(0, nIndex).TrimEnd(),
                                      sChange.Substring(nIndex + 1).TrimStart() };
                }
            }

            return null;
        }

        /// <summary>
        /// The list always holds exactly one status, the folder's current one, with Count 1. A
        /// mismatching statusZtcId throws from ToStatus instead of producing an empty list.
        /// </summary>
        public static StatusListAsyncResponse ToStatusListAsyncResponse(this IGaltaNiaFolder galtaNia,string statusZtcId, DornenoApp.App app, Dictionary<string, string> zgwUriDict)
        {
            var result = new StatusListAsyncResponse();
            result.Results = new List<Status>();
            result.Results.Add(ToStatus(galtaNia, app, zgwUriDict, statusZtcId));
            result.Count = 1;
            return result;
        }
    }
}

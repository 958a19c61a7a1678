/*
 * Copies the chosen outcome of a case onto its case folder: it resolves the folder, reads its case
 * type XML, finds the matching result definition, and writes objection and retention data into the
 * folder's data row before committing it. ProcessResult drives the whole flow. Most helpers catch
 * their own exceptions, log them to Trace and return null, an empty string or a default, so the
 * caller falls through to the next source. A result definition is sought first in the case type
 * XML, then in a selection table item, and last from the remote Ztc service, whose answers are
 * cached in HttpRuntime.Cache and a global memo. When the result XML yields no retention data, the
 * folder is filled from a code table value instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Web;
using System.Xml;
using Dorneno.Ztc.ComputerActions;
using Dorneno.Ztc.ComputerActions.ZtcService;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Ztc;
using Dorneno.GaltaNia;
using Dorneno.DornenoApp.Workflow;

namespace SetCaseResultProperties
{
    /// <summary>
    /// Summary description for CopieComputerAction.
    /// </summary>
    internal class CopieComputerAction
    {
        /// <summary>
        /// Application context used for every item lookup, the database type, the mapping data and
        /// configuration; ProcessResult does nothing but log when it is null.
        /// </summary>
        private Dorneno.DornenoApp.App m_App;
        private bool m_bIncludeResultRemarks;
        private const string STATUSFIELD = "TITLE";
        /// <summary>
        /// Data row column of the case folder that receives the computed objection deadline, which
        /// is the base decision date plus the smallest positive reaction term.
        /// </summary>
        private const string OBJECTIONFIELD = "DATE3";
        private const string FIRSTSTATUSNOTIFICATIONFIELD = "BOL1";
        /// <summary>
        /// Case folder and workflow link instance, checked together with the flag below by
        /// WorkflowContextIsCorrect; while the flag is false, the folder is always loaded by key
        /// and the case type XML always comes from the folder.
        /// </summary>
        private IGaltaNiaFolder m_itCaseItem;
        private IGaltaNiaWFLinkInstance m_itWorkflowLinkInstanceItem;
        private bool m_bMainItemContextIsInvoked;
        private const string STATUSNOTIFICATIONFIELD = "BOL6";
        private const string PREVIOUSWFLINKINSTANCEKEYFIELD = "TEXT8";

        public Dorneno.DornenoApp.App DornenoApp { get { return m_App; } set { m_App = value; } }

        /// <summary>
        /// The app may also be replaced later through the DornenoApp property.
        /// </summary>
        public CopieComputerAction(Dorneno.DornenoApp.App app)
        {
            m_App = app;
        }

        /// <summary>
        /// Returns true once the folder has been updated and committed, and false when the app is
        /// missing, the folder cannot be found or any step throws; the exception is logged rather
        /// than rethrown.
        /// </summary>
        public bool ProcessResult(string sSourceItemKey, string sResultId, string sResultTableItemKey, string sOutgoingCaseDocumentBookKey, string sComputerActionLinkInstanceKey)
        {
            bool bResult = false;

            try
            {
                if (DornenoApp != null)
                {
                    IGaltaNiaFolder MainItem;
                    // Reuse the already loaded case folder only when the invoked workflow context
                    // matches both the folder key and the computer action key; otherwise load it
                    // as a FOLDER item by key.
                    if (WorkflowContextIsCorrect(sSourceItemKey, sComputerActionLinkInstanceKey))
                    {
                        MainItem = m_itCaseItem;
                    }
                    else
                    {
                        MainItem = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sSourceItemKey, DornenoApp, "FOLDER") as IGaltaNiaFolder;
                    }

                    if (MainItem != null && MainItem.Exists)
                    {
                        // A null case type node is not rejected here; later lookups then fall back
                        // to the table item or the web service.
                        XmlNode xnResultDefinition = GetCaseTypeXml(MainItem);
                        string CTVersionId = DornenoGlobal.GetAttributeValue(ref xnResultDefinition, "VersionId");

                        XmlNode xnLastStatus;
                        XmlNode xnResult = GetResultXml(sResultId, sResultTableItemKey, xnResultDefinition, out xnLastStatus);

                        // The decisions attached to the chosen result feed both the reaction term
                        // and the base date of the objection deadline.
                        XmlNodeList xnlResultDecisions = xnResult != null ? xnResult.SelectNodes("CaseTypeDecisions/CaseTypeDecision/Decision") : null;

                        // Zero means no decision had a positive reaction term, so the objection
                        // date stays untouched.
                        int iReactionTerm = FindReactionTerm(xnlResultDecisions);
                        m_bIncludeResultRemarks = true;
                        if (iReactionTerm > 0)
                        {
                            // For example, with a smallest term of 42 and a base decision date,
                            // DATE3 becomes that date plus 42 days; when no usable decision date
                            // exists the base is today.
                            DateTime dtLowestDecisionReactionTerm = GetLowestDecisionReactionTerm(MainItem, xnlResultDecisions, CTVersionId);
                            MainItem.ItemDataRow[OBJECTIONFIELD] = dtLowestDecisionReactionTerm.AddDays(iReactionTerm);
                            Trace.WriteLine(String.Format("Case [{0}] RetentionSource set to {1}", sSourceItemKey, (DornenoGlobal.ConvertNullAndTrim(MainItem.ItemDataRow[OBJECTIONFIELD]))));
                        }

                        bool bReturnValue = false;
                        if (xnResult != null)
                        {
                            // Retention data from the result XML wins; the code table path runs
                            // only when this returns false and a table value key was given.
                            bReturnValue = UpdateMainItemFromXmlNode(MainItem, xnResult, DornenoGlobal.GetCorrectFunctionFieldName(DornenoApp.DataConn.DbType));
                        }
                        if (!bReturnValue && !string.IsNullOrEmpty(sResultTableItemKey))
                        {
                            bReturnValue = UpdateMainItemFromTableValueKey(MainItem, sResultTableItemKey, DornenoGlobal.GetCorrectFunctionFieldName(DornenoApp.DataConn.DbType));
                        }

                        // Commit must happen before the macro recalculation so that the
                        // recalculation works on the stored values.
                        MainItem.Commit();

                        // Only case types flagged with PhysicalFolder equal to "1" get their math
                        // macros recalculated and committed.
                        if (DornenoGlobal.GetAttributeValue(ref xnResultDefinition, "PhysicalFolder") == "1")
                        {
                            MainItem.RecalcAndCommitMathMacros(false);
                        }

                        return true;
                    }

                    Trace.WriteLine($"Source item not found in Dorneno using source item key: {sSourceItemKey}");
                }
                else
                {
                    Trace.WriteLine("No DornenoApp object generated");
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception);
            }

            return bResult;
        }

        /// <summary>
        /// Picks the base date for the objection deadline from the decisions related to the folder
        /// and falls back to today on null inputs, no related decisions, no usable DATE2 value or
        /// any exception.
        /// </summary>
        private DateTime GetLowestDecisionReactionTerm(IGaltaNia diSourceItem, XmlNodeList xnlResultDecisions, string sCaseTypeVersionId)
        {
            DateTime dtLowestDecisionReactionTerm = DateTime.Today;
            try
            {
                if (diSourceItem != null && xnlResultDecisions != null && sCaseTypeVersionId != null)
                {
                    // Related CDECISION items linked to the folder through FOLDERCDECISION.
                    string[] sResultDecisionKeys = diSourceItem.GetRelItemKeys("CDECISION", "FOLDERCDECISION", true);
                    if (sResultDecisionKeys == null)
                    {
                        return DateTime.Today;
                    }
                    else if (sResultDecisionKeys.Length > 1)
                    {
                        // Maps each result decision Id to its decision book key; a duplicate Id
                        // makes Add throw, which is caught and leaves today as the result.
                        Hashtable hashResultDecisionAndZtcId = new Hashtable(xnlResultDecisions.Count);
                        // The first listed decision's term serves as the upper bound against which
                        // the terms of later matches are compared.
                        int iMaxiumReactionTerm = DornenoGlobal.ConvertNullToInt32(xnlResultDecisions[0].Attributes["ReactionTerm"].Value);
                        IGaltaNiaDecision diDecision = null;
                        string sDecisionsZtcIdList = string.Empty;
                        foreach (XmlNode xnDecision in xnlResultDecisions)
                        {
                            string sZtcId = DornenoGlobal.ConvertNullAndTrim(xnDecision.Attributes["Id"].Value);
                            string sDecisionBookKey = GetDecisionBookKeyFromZtcId(sZtcId, sCaseTypeVersionId);
                            hashResultDecisionAndZtcId.Add(sZtcId, sDecisionBookKey);
                            DornenoGlobal.AddStringToList(ref sDecisionsZtcIdList, sDecisionBookKey, "|");
                        }
                        // The search below wraps ParentItem in pipes, so only whole book keys in
                        // this list match, for example "K2" inside "|K1|K2|" but not "K" inside
                        // it.
                        DornenoGlobal.AddPipeIfMissing(ref sDecisionsZtcIdList);
                        foreach (string sDecisionKey in sResultDecisionKeys)
                        {
                            diDecision = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sDecisionKey, DornenoApp, "CDECISION") as IGaltaNiaDecision;
                            // A related decision counts only when its parent book key belongs to
                            // one of the result's decisions.
                            if (diDecision != null && (sDecisionsZtcIdList.IndexOf("|" + diDecision.ParentItem + "|")) > -1)
                            {
                                foreach (XmlNode xnDecision in xnlResultDecisions)
                                {
                                    if (String.Compare(diDecision.ParentItem, hashResultDecisionAndZtcId[xnDecision.Attributes["Id"].Value].ToString(), true) == 0)
                                    {
                                        int iReactionTerm = DornenoGlobal.ConvertNullToInt32(xnDecision.Attributes["ReactionTerm"].Value);
                                        DateTime dtObjectionDate = DornenoGlobal.ConvertNullToDate(diDecision.ItemDataRow["DATE2"]);
                                        // Each qualifying match overwrites the date, so the last
                                        // related decision with a set DATE2 and a term within the
                                        // bound supplies the result.
                                        if (iReactionTerm <= iMaxiumReactionTerm && dtObjectionDate != DateTime.MinValue)
                                        {
                                            dtLowestDecisionReactionTerm = dtObjectionDate;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else if (sResultDecisionKeys.Length == 1)
                    {
                        // With exactly one related decision, its DATE2 is used directly, with no
                        // check against the result's decisions.
                        IGaltaNiaDecision diResultDecision = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sResultDecisionKeys[0], DornenoApp, "CDECISION") as IGaltaNiaDecision;
                        DateTime dtObjectionDate = DornenoGlobal.ConvertNullToDate(diResultDecision.ItemDataRow["DATE2"]);
                        if (dtObjectionDate != DateTime.MinValue)
                        {
                            dtLowestDecisionReactionTerm = dtObjectionDate;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception);
            }
            return dtLowestDecisionReactionTerm;
        }

        /// <summary>
        /// Translates a decision Id into a decision book key through the mapping data set: first
        /// the case type version Id gives casetype_id, then casetype_id plus the decision Id gives
        /// the itemkey column. Returns an empty string when nothing matches or a lookup throws.
        /// </summary>
        private string GetDecisionBookKeyFromZtcId(string sZtcId, string sCaseTypeVersionId)
        {
            string sResult = string.Empty;
            try
            {
                DataSet dsMapping = new DataSet();
                dsMapping = DornenoApp.Item.GetMappingDataSet();
                if (dsMapping != null && dsMapping.Tables["casetype"] != null && dsMapping.Tables["decision"] != null && dsMapping.Tables["field"].Rows.Count > 0)
                {
                    string sCaseTypeId = string.Empty;
                    // When no case type row matches, sCaseTypeId stays empty and the decision
                    // query still runs with it.
                    DataRow[] drCaseType = dsMapping.Tables["casetype"].Select("ztcid=" + DornenoApp.DataConn.SqlEncode(sCaseTypeVersionId));
                    if (drCaseType.Length > 0)
                    {
                        sCaseTypeId = DornenoGlobal.ConvertNullAndTrim(drCaseType[0]["casetype_id"].ToString());
                    }
                    DataRow[] drDecision = dsMapping.Tables["decision"].Select("casetype_id=" + DornenoApp.DataConn.SqlEncode(sCaseTypeId) + " and ztcid = " + DornenoApp.DataConn.SqlEncode(sZtcId));
                    if (drDecision != null && drDecision.Length > 0)
                    {
                        sResult = DornenoGlobal.ConvertNullAndTrim(drDecision[0]["itemkey"]);
                    }
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception);
            }
            return sResult;
        }

        /// <summary>
        /// Finds the result definition in a fixed order: by Id in the case type XML, the sole
        /// Result when exactly one exists, the root of a selection table item's XmlData, and
        /// finally the web service. xnLastStatus is set from the case type's last Status and can be
        /// replaced by the web lookup.
        /// </summary>
        private XmlNode GetResultXml(string sResultId, string sResultTableItemKey, XmlNode xnCaseType, out XmlNode xnLastStatus)
        {
            XmlNode xnResult = null;
            if (xnResult == null && xnCaseType != null)
            {
                // The Id is placed inside the quoted XPath predicate as it is.
                xnResult = xnCaseType.SelectSingleNode("Results/Result[@Id='" + sResultId + "']");
            }
            xnLastStatus = xnCaseType != null ? xnCaseType.SelectSingleNode("Statusses/Status[last()]") : null;

            if (xnResult == null && xnCaseType != null)
            {
                XmlNodeList results = xnCaseType.SelectNodes("Results/Result");
                // Only an unambiguous single result is taken; with two or more results and no Id
                // match this step yields nothing.
                if (results != null && results.Count == 1)
                {
                    xnResult = results[0];
                }
            }

            // 7.2.518.xxx ondersteuning toevoegen op basis van opgegeven besluit in een selectietabel
            if (xnResult == null && !string.IsNullOrEmpty(sResultTableItemKey))
            {
                IGaltaNia itTableValue = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sResultTableItemKey, m_App);
                if (itTableValue != null)
                {
                    if (!string.IsNullOrEmpty(itTableValue.XmlData))
                    {
                        XmlDocument xdXml = new XmlDocument();
                        xdXml.LoadXml(itTableValue.XmlData);
                        xnResult = xdXml.DocumentElement;
                    }
                }
            }

            if (xnResult == null)
            {
                // Returns null when the service cannot supply both the result and its last status.
                xnResult = GetResultAndLastStatusFromWeb(sResultId, ref xnLastStatus);
            }
            return xnResult;
        }

        /// <summary>
        /// Returns the smallest positive ReactionTerm among the decisions, or 0 when there is none;
        /// for terms "6", "0", "3" and "abc" the result is 3, because zero and unparsable values
        /// are skipped.
        /// </summary>
        private int FindReactionTerm(XmlNodeList xnlResultDecisions)
        {
            int iReactionTerm = 0;
            if (xnlResultDecisions != null)
            {
                foreach (XmlNode xnDecision in xnlResultDecisions)
                {
                    int iTempReactionTerm = 0;
                    if (int.TryParse(GetAttributeValue(xnDecision.Attributes, "ReactionTerm"), out iTempReactionTerm) && iTempReactionTerm > 0)
                    {
                        if (iReactionTerm == 0)
                        {
                            iReactionTerm = iTempReactionTerm;
                        }
                        else
                        {
                            iReactionTerm = Math.Min(iReactionTerm, iTempReactionTerm);
                        }
                    }
                }
            }
            return iReactionTerm;
        }

        /// <summary>
        /// Fetches a result and the last status of its case type from the Ztc service and caches
        /// both in HttpRuntime.Cache under a key built from the result Id as a two-item list:
        /// result first, status second.
        /// </summary>
        private XmlNode GetResultAndLastStatusFromWeb(string sResultId, ref XmlNode xnLastStatus)
        {
            try
            {
                // try to use cached values
                List<XmlNode> cachedValues = new List<XmlNode>();
                string cacheKey = "ZtcCompActionResultNode_" + sResultId;
                cachedValues = HttpRuntime.Cache[cacheKey] as List<XmlNode>;
                // A cache miss triggers two service calls; the pair is cached only when both nodes
                // were obtained, so a result without a status is neither cached nor returned.
                if (cachedValues == null)
                {
                    Trace.WriteLine("Fetching result " + sResultId);
                    ZtcServiceClient client = GetZtcService();
                    string xml = GetResultXml(sResultId, client);

                    // The case type Id used for the status request is read from the fetched
                    // result's CaseTypeId attribute.
                    XmlNode xnResult = GetFirstXmlNode(xml);
                    if (xnResult != null)
                    {
                        string sCaseTypeId = GetAttributeValue(xnResult.Attributes, "CaseTypeId");
                        // load lastStatus
                        Trace.WriteLine("Fetching last status for " + sCaseTypeId);
                        xml = GetLastStatusXml(sCaseTypeId, client);
                        XmlNode xnFetchedLastStatus = GetFirstXmlNode(xml);
                        if (xnFetchedLastStatus != null)
                        {
                            cachedValues = new List<XmlNode>();

                            cachedValues.Add(xnResult);
                            cachedValues.Add(xnFetchedLastStatus);

                            HttpRuntime.Cache[cacheKey] = cachedValues;

                            Trace.WriteLine("Succesfully fetched result and last status");
                        }
                    }
                }
                if (cachedValues != null && cachedValues.Count >= 2)
                {
                    // On success xnLastStatus is overwritten; on failure it keeps the value set
                    // from the case type XML.
                    xnLastStatus = cachedValues[1];
                    XmlNode xnResult = cachedValues[0];
                    return xnResult;
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception);
            }

            return null;
        }

        /// <summary>
        /// Returns the last status XML of a case type version, read from the global memo when
        /// present and otherwise fetched from the service and stored there. A case type Id that is
        /// not a valid Guid throws, and the caller catches it.
        /// </summary>
        private string GetLastStatusXml(string sCaseTypeId, ZtcServiceClient zs)
        {
            string sReturn;
            Guid CaseTypeVersionId = new Guid(sCaseTypeId);

            // first look in cache, then fetch from ztcservice
            if (!ZtcCommon.GetZtcXmlFromGlobalMemo(m_App, CaseTypeVersionId, out sReturn))
            {
                // The customer Id from configuration must also parse as a Guid.
                sReturn = zs.GetLastStatusInfo(new Guid(DornenoApp.Config.ZtcCustomerId), CaseTypeVersionId, ZtcPublicationFormat.GaltaNia);
                // Store in Dorneno memo
                ZtcCommon.InsertZtcXmlIntoGlobalMemo(m_App, CaseTypeVersionId, sReturn);
            }

            return sReturn;
        }

        /// <summary>
        /// Returns the attribute's value, or an empty string when it is absent or the lookup
        /// throws.
        /// </summary>
        private static string GetAttributeValue(XmlAttributeCollection oXmlAttributeCollection, string sAttribute)
        {
            try
            {
                return oXmlAttributeCollection[sAttribute] != null ? oXmlAttributeCollection[sAttribute].Value : string.Empty;
            }
            catch (Exception exception)
            {
                Trace.WriteLine("Attribute " + sAttribute + " not found in Attribute Collection");
                Trace.WriteLine(exception);
            }

            return string.Empty;
        }

        /// <summary>
        /// Parses the string and returns the document's first child node; an empty string or
        /// unparsable XML gives null after logging.
        /// </summary>
        private XmlNode GetFirstXmlNode(string sXml)
        {
            try
            {
                if (!string.IsNullOrEmpty(sXml))
                {
                    XmlDocument xd = new XmlDocument();
                    xd.LoadXml(sXml);
                    return xd.FirstChild;
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception);
            }
            return null;
        }

        /// <summary>
        /// Always calls the service; the response is stored in the global memo keyed by the result
        /// Guid but is not read back from there.
        /// </summary>
        private string GetResultXml(string sResultId, ZtcServiceClient zs)
        {
            string sReturn;
            Guid resultId = new Guid(sResultId);

            sReturn = zs.GetResultInfo(new Guid(DornenoApp.Config.ZtcCustomerId), resultId, ZtcPublicationFormat.GaltaNia);

            // Save to ztc memo
            ZtcCommon.InsertZtcXmlIntoGlobalMemo(m_App, resultId, sReturn);

            return sReturn;
        }

        /// <summary>
        /// Builds a service client for the URL cached under "ZtcServiceUrl"; on a cache miss the
        /// URL is taken from configuration, with a built-in default when that is empty, and then
        /// cached for later calls.
        /// </summary>
        public ZtcServiceClient GetZtcService()
        {
            string sZtcServiceURL = HttpRuntime.Cache["ZtcServiceUrl"] as string;

            // only get custom service url when cached value is empty
            if (string.IsNullOrEmpty(sZtcServiceURL))
            {
                sZtcServiceURL = DornenoApp.Config.ZtcCustomServiceUrl;
                if (sZtcServiceURL.Length == 0)
                {
                    sZtcServiceURL = "https://www.zaaktypen.nl/ZtcService.svc";
                }

                // Store in cache
                HttpRuntime.Cache["ZtcServiceUrl"] = sZtcServiceURL;
            }

            ZtcServiceClient Zs = null;

            BasicHttpBinding basicHttpBinding = new BasicHttpBinding();
            basicHttpBinding.Name = "BasicHttpBinding_IZtcService";

            // HTTPS addresses use the named endpoint configuration "BasicHttpsBinding_IZtcService"
            // with the given address; any other address uses the BasicHttpBinding built in code.
            if (sZtcServiceURL.ToLower().StartsWith("https://"))
            {
                Zs = new ZtcServiceClient("BasicHttpsBinding_IZtcService", sZtcServiceURL);
            }
            else
            {
                Zs = new ZtcServiceClient(basicHttpBinding, new EndpointAddress(sZtcServiceURL));
            }

            return Zs;
        }

        /// <summary>
        /// Returns the CaseType node under /xmldata of the folder's case type XML, or null when the
        /// item is not a folder, no XML is found, parsing fails or the node is missing.
        /// </summary>
        private XmlNode GetCaseTypeXml(IGaltaNia diSourceItem)
        {
            try
            {
                if (diSourceItem is IGaltaNiaFolder)
                {
                    string sCaseTypeXml = string.Empty;
                    string sComputerActionLinkInstanceKey = string.Empty;
                    // XML stored on the workflow link instance is preferred when the workflow
                    // context matches; the folder's own case type XML is the fallback.
                    if (m_itWorkflowLinkInstanceItem != null)
                    {
                        sComputerActionLinkInstanceKey = m_itWorkflowLinkInstanceItem.ItemKey;
                        if (WorkflowContextIsCorrect(diSourceItem.ItemKey, sComputerActionLinkInstanceKey))
                        {
                            sCaseTypeXml = ZtcCommon.GetCaseTypeXmlFromWorkflowLinkInstance(m_itWorkflowLinkInstanceItem);
                        }
                    }
                    if (string.IsNullOrEmpty(sCaseTypeXml))
                    {
                        sCaseTypeXml = ZtcCommon.GetCaseTypeXmlFromFolder(diSourceItem as IGaltaNiaFolder);
                    }

                    if (!string.IsNullOrEmpty(sCaseTypeXml))
                    {
                        XmlDocument xdCaseType = new XmlDocument();
                        xdCaseType.LoadXml(sCaseTypeXml);

                        XmlNode xnCaseType = xdCaseType.SelectSingleNode("/xmldata/CaseType");
                        if (xnCaseType != null)
                        {
                            return xnCaseType;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception);
            }
            return null;
        }

        /// <summary>
        /// True only when the context flag is set, the cached folder key equals sFolderKey, and the
        /// computer action key is either empty or equals the cached link instance key; the key
        /// comparisons are case-sensitive.
        /// </summary>
        private bool WorkflowContextIsCorrect(string sFolderKey, string sComputerActionKey)
        {
            return m_bMainItemContextIsInvoked && String.Compare(m_itCaseItem.ItemKey, sFolderKey) == 0 && (string.IsNullOrEmpty(sComputerActionKey) || String.Compare(m_itWorkflowLinkInstanceItem.ItemKey, sComputerActionKey) == 0);
        }

        /// <returns>True on success, otherwise False.</returns>
        private bool UpdateMainItemFromXmlNode(IGaltaNiaFolder MainItem, XmlNode xnResult, string sFirstLevelTableField)
        {
            bool bResult = false;

            try
            {
                XmlNodeList xnlResult = xnResult.SelectNodes("Checklists/Checklist/Result");
                if (xnlResult == null || xnlResult.Count == 0)
                {
                    return false;
                }

                string sDescription = GetValueFromXmlNode(xnlResult, "Description");
                string sType = GetValueFromXmlNode(xnlResult, "RetentionType");
                int iTerm = DornenoGlobal.ConvertNullToInt32(GetValueFromXmlNode(xnlResult, "RetentionTerm"));
                string sTermDecision = GetValueFromXmlNode(xnlResult, "SelectionList");

                if (sDescription == null || sType == null || iTerm == 0 || sTermDecision == null)
                {
                    return false;
                }

                // The term in months is rounded up to whole years: 18 gives 2, 24 gives 2 and 25
                // gives 3.
                string sTermYear = DornenoGlobal.ConvertNullAndTrim(Math.Ceiling(iTerm / 12d));
                // The description goes into the first-level table field whose name the caller
                // supplies for the database type.
                MainItem.ItemDataRow[sFirstLevelTableField] = sDescription;
                MainItem.ItemDataRow["EMAIL2"] = sType;
                MainItem.ItemDataRow["PHONE3"] = sTermYear;
                MainItem.ItemDataRow["TEXT2"] = sTermDecision;
                bResult = true;
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception);
            }
            return bResult;
        }

        /// <summary>
        /// Reads the attribute only from the first node of the list, which callers must make sure
        /// is non-empty; returns null when the attribute is absent.
        /// </summary>
        private string GetValueFromXmlNode(XmlNodeList xnlResult, string sKey)
        {
            if (xnlResult[0].Attributes[sKey] == null)
            {
                return null;
            }
            return xnlResult[0].Attributes[sKey].Value;
        }

        /// <summary>
        /// Update het hoofdobject met informatie van de geselecteerde categorie uit een tabelknop met codetabel
        /// </summary>
        /// <param name="MainItem"></param>
        /// <param name="sTableValueKey"></param>
        /// <param name="sFirstLevelTableField"></param>
        /// <returns>True on success, otherwise False.</returns>
        protected bool UpdateMainItemFromTableValueKey(IGaltaNia MainItem, string sTableValueKey, string sFirstLevelTableField)
        {
            bool bResult = false;

            try
            {
                if (sTableValueKey.Length > 0)
                {
                    IGaltaNia CategoryTableValueItem = Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sTableValueKey, DornenoApp, "TABLECON");

                    // The table is the parent of the chosen value item; its number of sublevels
                    // decides how many levels are filled.
                    GaltaNiaTable dit = new GaltaNiaTable(CategoryTableValueItem.ParentItem, DornenoApp);
                    DornenoField df = MainItem.FormFields[sFirstLevelTableField, true];
                    if (df != null)
                    {
                        string sTerm = string.Empty;
                        // Tables with more than one sublevel take the first-level value from
                        // TEXT1; single-level tables take it from SUBJECT1.
                        if (dit.SubLevels.Count > 1)
                        {
                            sTerm = DornenoGlobal.ConvertNullAndTrim(CategoryTableValueItem.ItemDataRow["TEXT1"]);
                        }
                        else
                        {
                            sTerm = DornenoGlobal.ConvertNullAndTrim(CategoryTableValueItem.ItemDataRow["SUBJECT1"]);
                        }
                        MainItem.ItemDataRow[df.Field] = sTerm;
                        string sTableKey = df.TableKey;

                        int iSubLevels = dit.SubLevels.Count;
                        int iCurrentLevel = 1;
                        // Keys collected per level, starting with level 1, are passed to every
                        // query so that each level is filtered by the levels above it.
                        Hashtable htLevelKeyValues = new Hashtable();
                        htLevelKeyValues.Add(1, sTerm);

                        for (; iCurrentLevel <= iSubLevels; iCurrentLevel++)
                        {
                            //for first level attempt without language info
                            DataSet ds = dit.GetTableValues(CategoryTableValueItem.ParentItem, "TABLECON", string.Empty, false, iCurrentLevel + 1, htLevelKeyValues, MainItem.ParentItem, false);
                            // The first query omits language information; the second runs with the
                            // default settings when the first returns no rows.
                            if (ds.Tables.Count == 0 || ds.Tables[0].Rows.Count == 0)
                            {
                                ds = dit.GetTableValues(CategoryTableValueItem.ParentItem, "TABLECON", string.Empty, false, iCurrentLevel + 1, htLevelKeyValues, MainItem.ParentItem);
                            }
                            // The loop stops at the first level that has no values; iCurrentLevel
                            // then points at the last level that was processed.
                            if (ds.Tables.Count <= 0 || ds.Tables[0].Rows.Count <= 0)
                            {
                                //break out of for-loop
                                break;
                            }
                            {
                                sTerm = DornenoGlobal.ConvertNullAndTrim(ds.Tables[0].Rows[0]["VALUEMEMBER"]);
                                htLevelKeyValues.Add(iCurrentLevel + 1, sTerm);
                                // Each level's form field is found through the table key of the
                                // first-level field; a level without a field ends the filling.
                                df = MainItem.FormFields.GetFieldFromTableKey(sTableKey, iCurrentLevel + 1);
                                if (df == null)
                                {
                                    break;
                                }
                                MainItem.ItemDataRow[df.Field] = sTerm;
                            }
                        }

                        // Fields below the point where filling stopped are cleared, for example
                        // with 3 sublevels and no values for level 3 the loop stops at 2 and field
                        // 3 is set to null; after a full run iCurrentLevel exceeds iSubLevels and
                        // nothing is cleared.
                        if (iCurrentLevel < iSubLevels)
                        {
                            for (int i = iCurrentLevel + 1; i <= iSubLevels; i++)
                            {
                                df = MainItem.FormFields.GetFieldFromTableKey(sTableKey, i);
                                if (df != null)
                                {
                                    MainItem.ItemDataRow[df.Field] = null;
                                }
                            }
                        }

                        // Success only requires that the first-level field exists on the form;
                        // levels left empty or cleared still count as success.
                        bResult = true;
                    }
                }
            }
            catch (Exception exception)
            {
                Trace.WriteLine(exception);
            }
            return bResult;
        }
    }
}

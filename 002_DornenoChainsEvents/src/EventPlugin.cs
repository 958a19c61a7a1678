/*
 * Subscribes to the application's OnEvent notifications and turns changes to folders, workflow
 * links, blobs and documents into ChainsItemEvent records. Init must run first: it stores the App
 * and binds App_OnEvent by reflection. Each notification is a string array; the handler resolves
 * the affected item to its owning container and folder key. It writes an event only when that
 * container is a shared case container and the current application and container type allow it.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using System.Linq;

namespace Dorneno.Chains.Events
{
    public class EventPlugin
    {
        private Dorneno.DornenoApp.App m_oApp;

        public EventPlugin()
        {
        }

        public App DornenoApp
        {
            get
            {
                return m_oApp;
            }
        }

        /// <summary>
        /// The object passed in must be an App exposing an event named OnEvent whose delegate
        /// matches App_OnEvent's (string, object) signature; otherwise the exception is only traced
        /// and no handler is attached.
        /// </summary>
        public void Init(object oAppObject)
        {
            try
            {
                m_oApp = (App)oAppObject;

                EventInfo oE;
                Delegate oHandler;

                // The private handler is found by its name, so renaming App_OnEvent breaks the
                // subscription without a compile error.
                oE = oAppObject.GetType().GetEvent("OnEvent");
                oHandler = Delegate.CreateDelegate(oE.EventHandlerType, this, "App_OnEvent");
                oE.AddEventHandler(oAppObject, oHandler);
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }

        /// <summary>
        /// The handler uses only these array slots: index 0 holds the event type name, 3 the item
        /// type, 4 the item key or URL, and 5 field data.
        /// </summary>
        private void App_OnEvent(string sEventName, object oEventData)
        {
            string[] sEventData = null;
            IGaltaNia oGaltaNia = null;
            bool bCreateEventRecord = true;

            try
            {
                if (oEventData is string[])
                {
                    sEventData = (string[])oEventData;

                    // Arrays with six or more entries are handled in any application except the
                    // continuous background chains service; that service handles only workflow
                    // link instances. Shorter arrays are ignored silently.
                    if ((sEventData != null) && (sEventData.Length > 5) && ((string.Compare(DornenoApp.AppId, "CONTINUOUSBACKGROUNDSERVICE_CHAINSEVENTS", true) != 0) || (string.Compare(sEventData[3].ToUpper(), "WFLINKINSTANCE") == 0) || (string.Compare(sEventData[3].ToUpper(), "WORKFLOWLINKINSTANCE") == 0)))
                    {
                        // A marker in the field data suppresses the event entirely.
                        if ((sEventData[5] != null) && (sEventData[5].Contains("DONOTPROCESSEMPTYCHAINUPDATE")))
                        {
                            return;
                        }

                        var oEvent = new ChainsItemEvent(DornenoApp);
                        string sItemKey = string.Empty;

                        switch (sEventData[3].ToUpper())
                        {
                            case "FOLDER":
                                string[] sFieldValues = sEventData[5].Split(new char[] { '\u0002' });
                                sItemKey = DornenoGlobal.ConvertNullAndTrim(sEventData[4]);
                                string sValue = sFieldValues[0];
                                if (string.IsNullOrEmpty(sValue))
                                    break;
                                else
                                    oGaltaNia = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(DornenoGlobal.ConvertNullAndTrim(sValue), DornenoApp);
                                break;

                            // Index 4 holds a URL; the item with that URL is the recorded key, and
                            // its parent is the item checked for a container.
                            case "WFLINKINSTANCE":
                            case "WORKFLOWLINKINSTANCE":
                                string sItemURL = sEventData[4];
                                if (string.IsNullOrWhiteSpace(sItemURL))
                                {
                                    break;
                                }
                                sItemKey = DornenoApp.Item.QueryField("URL", sItemURL, true);
                                oGaltaNia = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(DornenoApp.Item.GetItemParent(sItemKey), DornenoApp);
                                var oContainer = (IGaltaNiaContainer)oGaltaNia;
                                // Inside the background chains service, links under a
                                // contracting-partner container are resolved but never recorded.
                                if (string.Compare(DornenoApp.AppId, "CONTINUOUSBACKGROUNDSERVICE_CHAINSEVENTS", true) == 0 && oContainer.IsContractingPartner)
                                {
                                    bCreateEventRecord = false;
                                }
                                break;

                            // The blob's parent must relate to exactly one FOLDER item; that
                            // folder is recorded, and the folder's parent is the item checked for
                            // a container.
                            case "BLOB":
                                string sBlobKey = sEventData[4];
                                string sOwnerKey = DornenoApp.Item.GetItemParent(sBlobKey);
                                oGaltaNia = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sOwnerKey, DornenoApp);
                                var oFolderKeys = oGaltaNia.GetRelItemKeys("FOLDER", false, GaltaNia.GaltaNia.ItemRelIncludeRecords.IRRFromRel);
                                // Zero or several related folders leave the key empty, and the
                                // owner item is still tested below.
                                if (oFolderKeys == null || oFolderKeys.Count() != 1)
                                    break;
                                oGaltaNia = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(DornenoApp.Item.GetItemParent(oFolderKeys[0]), DornenoApp);
                                sItemKey = oFolderKeys[0];
                                break;

                            // Same resolution as for blobs, except that the document itself is the
                            // item whose related folder is looked up.
                            case "DOCUMENT":
                                string sDocKey = sEventData[4];
                                if (string.IsNullOrWhiteSpace(sDocKey))
                                    break;
                                oGaltaNia = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sDocKey, DornenoApp);
                                var oDocFolderKeys = oGaltaNia.GetRelItemKeys("FOLDER", false, GaltaNia.GaltaNia.ItemRelIncludeRecords.IRRFromRel);
                                if (oDocFolderKeys == null || oDocFolderKeys.Count() != 1)
                                    break;
                                oGaltaNia = GaltaNia.GaltaNia.GetIGaltaNiaFromKey(DornenoApp.Item.GetItemParent(oDocFolderKeys[0]), DornenoApp);
                                sItemKey = oDocFolderKeys[0];
                                break;

                            default:
                                break;
                        }

                        // Only a resolved CONTAINER whose shared-case flag is set produces a
                        // record; every other item type falls through with no effect.
                        if ((oGaltaNia != null) && (string.Compare(oGaltaNia.ItemType, "CONTAINER") == 0))
                        {
                            if (((IGaltaNiaContainer)oGaltaNia).ZTCSharedCaseType && bCreateEventRecord)
                            {
                                // The type name in index 0 is parsed case-insensitively, so
                                // "delete" becomes EventType.Delete; a name that matches no member
                                // throws and is only traced.
                                oEvent.Type = (ChainsItemEvent.EventType)Enum.Parse(typeof(ChainsItemEvent.EventType), DornenoGlobal.ConvertNullAndTrim(sEventData[0]), true);
                                oEvent.ItemKey = sItemKey;
                                oEvent.ItemType = "FOLDER";
                                oEvent.EventTimeStamp = DornenoGlobal.TimestampString();
                                if (oEvent.Insert())
                                {
                                    if (DornenoApp.Config.IsProfiling)
                                    {
                                        Trace.WriteLine("Event registered successfully.");
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    Trace.WriteLine("Event data is invalid.", "VERBOSE");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex);
            }
        }
    }
}

using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.ServiceModel;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoDoc.Ztc;
using Dorneno.ServiceBase;
using Dorneno.Ztc.ComputerActions.ZtcService;

namespace Dorneno.Ztc.D5SyncService
{
    /// <summary>
    /// The ZTC sync service: every WorkInterval it fetches, from the ZTC catalogue service, the
    /// case-type XML of every case type that the database holds (the case-type versions of the ZTC
    /// mapping, App.Item.GetMappingDataSet() table "casetype", column ztcid) and stores it in the
    /// global memo (ZtcCommon.InsertZtcXmlIntoGlobalMemo), where the ZTC computer actions read it.
    /// </summary>
    public class D5SyncService : BaseD5Service
    {
        private const string PUBLIC_SERVICE_URL = "https://www.zaaktypen.nl/ZtcService.svc";

        protected override string LongServiceName
        {
            get { return DornenoServiceProperties.LongServiceName; }
        }

        protected override string ShortServiceName
        {
            get { return DornenoServiceProperties.ServiceName; }
        }

        protected override int WorkInterval
        {
            get { return DornenoServiceProperties.WorkInterval; }
        }

        protected override void Process(App app)
        {
            Trace.WriteLine(string.Format("{0}: {1} case type(s) synchronised", ShortServiceName, Synchronise(app)));
        }

        /// <summary>
        /// One pass; the number of case types whose XML was stored. A case type that fails is
        /// traced and the next one is tried; without a customer id (ZTCCUSTOMERID) nothing is fetched.
        /// </summary>
        private int Synchronise(App app)
        {
            Guid customerId;
            if (!Guid.TryParse(app.Config.ZtcCustomerId, out customerId))
            {
                Trace.WriteLine("No valid ZTC customer id (setting ZTCCUSTOMERID): '" + app.Config.ZtcCustomerId + "'", "ERROR");
                return 0;
            }
            List<Guid> lstVersions = GetCaseTypeVersions(app);
            if (lstVersions.Count == 0)
                return 0;

            int iStored = 0;
            ZtcServiceClient client = CreateClient(app.Config.ZtcCustomServiceUrl);
            try
            {
                foreach (Guid version in lstVersions)
                {
                    try
                    {
                        string sXml = client.GetLastStatusInfo(customerId, version, ZtcPublicationFormat.GaltaNia);
                        if (string.IsNullOrEmpty(sXml))
                        {
                            Trace.WriteLine("ZTC service knows no case type " + version, "WARNING");
                            continue;
                        }
                        ZtcCommon.InsertZtcXmlIntoGlobalMemo(app, version, sXml);
                        iStored++;
                        Trace.WriteLine("Case type " + version + " synchronised");
                    }
                    catch (FaultException ex)
                    {
                        Trace.WriteLine("ZTC service refused case type " + version + ": " + ex.Message, "ERROR");
                    }
                }
            }
            catch (CommunicationException ex)
            {
                Trace.WriteLine("ZTC service not reachable: " + ex.Message, "ERROR");
            }
            finally
            {
                if (client.State == CommunicationState.Faulted)
                    client.Abort();
                else
                    client.Close();
            }
            return iStored;
        }

        /// <summary>
        /// The distinct case-type versions (ztcid) of the ZTC mapping.
        /// </summary>
        private static List<Guid> GetCaseTypeVersions(App app)
        {
            List<Guid> lstVersions = new List<Guid>();
            DataTable dt = app.Item.GetMappingDataSet().Tables["casetype"];
            if (dt == null || !dt.Columns.Contains("ztcid"))
            {
                Trace.WriteLine("The ZTC mapping (global memo ZTCMAPPING) names no case types", "WARNING");
                return lstVersions;
            }
            foreach (DataRow dr in dt.Rows)
            {
                Guid version;
                if (Guid.TryParse(DornenoGlobal.ConvertNullAndTrim(dr["ztcid"]), out version) && !lstVersions.Contains(version))
                    lstVersions.Add(version);
            }
            return lstVersions;
        }

        /// <summary>
        /// The client for the address (the public service when empty): an https address uses the
        /// endpoint configuration BasicHttpsBinding_IZtcService of App.config, any other a basic
        /// HTTP binding.
        /// </summary>
        private static ZtcServiceClient CreateClient(string sUrl)
        {
            if (string.IsNullOrEmpty(sUrl))
                sUrl = PUBLIC_SERVICE_URL;
            if (sUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                return new ZtcServiceClient("BasicHttpsBinding_IZtcService", sUrl);
            BasicHttpBinding binding = new BasicHttpBinding { Name = "BasicHttpBinding_IZtcService", MaxReceivedMessageSize = 10485760 };
            return new ZtcServiceClient(binding, new EndpointAddress(sUrl));
        }
    }
}

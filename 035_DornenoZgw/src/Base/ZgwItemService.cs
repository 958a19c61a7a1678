using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;
using Dorneno.Zgw.Base.Services;
using Dorneno.Zgw.Common;
using Newtonsoft.Json.Linq;
using ZtcConstants = Dorneno.Zgw.Ztc.Interfaces.Constants;

namespace Dorneno.Zgw.Base.Clients
{
    /// <summary>
    /// The catalogue API (ZTC) at Config.ZgwZtcExternalApi, with tokens from the token service.
    /// </summary>
    public class ZtcClient
    {
        private readonly HttpService m_Http;
        private readonly ITokenService m_TokenService;
        private Config m_Config;

        public ZtcClient(HttpService httpService, ITokenService tokenService)
        {
            m_Http = httpService;
            m_TokenService = tokenService;
        }

        internal void Init(ServiceContext context)
        {
            m_Config = context.App.Config;
            (m_TokenService as TokenService)?.Init(m_Config);
        }

        /// <summary>
        /// The default confidentiality of an information-object type (GET of its URL).
        /// </summary>
        internal async Task<string> GetInformatieobjecttypeVertrouwelijkheidAsync(string typeUrl)
        {
            string token = m_TokenService.GetToken(m_Config.ZgwZtcExternalApi.ClientId, m_Config.ZgwZtcExternalApi.ClientSecret);
            JObject type = await m_Http.SendJsonAsync<JObject>(HttpMethod.Get, typeUrl, token, null).ConfigureAwait(false);
            return (string)type?["vertrouwelijkheidaanduiding"] ?? string.Empty;
        }
    }
}

namespace Dorneno.Zgw.Base.Services
{
    using Dorneno.Zgw.Base.Clients;

    /// <summary>
    /// Item questions of the ZGW services.
    /// </summary>
    public interface IZgwItemService
    {
        void InitServiceFromController(ServiceContext context);
        string GetInformatieobjectTypeUrl(IGaltaNiaDocument document, App app, Dictionary<string, string> uriDict);
        string GetInformatieobjectConfidentiality(IGaltaNiaDocument document, Guid documentId, string informatieobjectTypeUrl);
    }

    public class ZgwItemService : IZgwItemService
    {
        private readonly ZtcClient m_ZtcClient;
        private ServiceContext m_Context;

        public ZgwItemService(ZtcClient ztcClient)
        {
            m_ZtcClient = ztcClient;
        }

        /// <summary>
        /// Takes the App of the context and initialises the clients (and their token service).
        /// </summary>
        public void InitServiceFromController(ServiceContext context)
        {
            m_Context = context;
            m_ZtcClient.Init(context);
        }

        /// <summary>
        /// The URL of the document's information-object type: the row of table "documenttype" of
        /// the mapping data set for the document's book (casetype_id = book key, ztcid = type id)
        /// under uriDict["zaaktypenUrl"]; "" when the book has none.
        /// </summary>
        public string GetInformatieobjectTypeUrl(IGaltaNiaDocument document, App app, Dictionary<string, string> uriDict)
        {
            DataTable dt = app.Item.GetMappingDataSet().Tables[ZtcConstants.MappingDocumentType];
            if (document == null || dt == null || !dt.Columns.Contains("casetype_id") || !dt.Columns.Contains("ztcid"))
                return string.Empty;
            foreach (DataRow dr in dt.Rows)
            {
                Guid typeId;
                if (string.Compare(DornenoGlobal.ConvertNullAndTrim(dr["casetype_id"]), document.ContainerItemKey, true) == 0
                    && Guid.TryParse(DornenoGlobal.ConvertNullAndTrim(dr["ztcid"]), out typeId))
                    return Utility.BuildEntityUrl(uriDict[Zrc.Constants.UriDictZaaktypenUri], typeId, ZtcConstants.Informatieobjecttypen).ToString();
            }
            return string.Empty;
        }

        /// <summary>
        /// The document's confidentiality: its "vertrouwelijkheidaanduiding" field (lower case,
        /// spaces as '_'), else the default of its information-object type at the ZTC; "" when
        /// neither gives one (a failing ZTC call is traced).
        /// </summary>
        public string GetInformatieobjectConfidentiality(IGaltaNiaDocument document, Guid documentId, string informatieobjectTypeUrl)
        {
            string value = document.GetStringDornenoFieldValueFromFieldMap("vertrouwelijkheidaanduiding");
            if (!string.IsNullOrEmpty(value))
                return value.Trim().Replace(' ', '_').ToLowerInvariant();
            if (string.IsNullOrEmpty(informatieobjectTypeUrl))
                return string.Empty;
            try
            {
                return m_ZtcClient.GetInformatieobjecttypeVertrouwelijkheidAsync(informatieobjectTypeUrl).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Confidentiality of document {documentId} from the ZTC: {ex.Message}", "WARNING");
                return string.Empty;
            }
        }
    }
}

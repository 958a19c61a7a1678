// Stand-in for Microsoft.Exchange.WebServices.Data (see ABOUT.md): the members 012's
// DornenoBackgroundProcessOffice365 calls, over the Exchange stand-in server (Server/), which serves
// a mailbox folder of .eml files. Requests carry the OAuth token as "Authorization: Bearer".
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Microsoft.Exchange.WebServices.Data
{
    public abstract class ExchangeCredentials { }

    public sealed class OAuthCredentials : ExchangeCredentials
    {
        public OAuthCredentials(string token) { Token = token ?? ""; }
        internal string Token { get; }
    }

    public sealed class ImpersonatedUserId
    {
        public string Id { get; set; }
    }

    public enum BodyType { HTML, Text }

    public enum ServiceResult { Success, Warning, Error }

    public enum BasePropertySet { IdOnly, FirstClassProperties }

    public sealed class PropertyDefinition
    {
        internal PropertyDefinition(string name) { Name = name; }
        internal string Name { get; }
    }

    public static class ItemSchema
    {
        public static readonly PropertyDefinition MimeContent = new PropertyDefinition("MimeContent");
    }

    public sealed class PropertySet
    {
        public PropertySet(params PropertyDefinition[] properties) : this(BasePropertySet.IdOnly, properties) { }
        public PropertySet(BasePropertySet basePropertySet, params PropertyDefinition[] properties)
        {
            BasePropertySet = basePropertySet;
            Properties = properties ?? new PropertyDefinition[0];
        }
        internal BasePropertySet BasePropertySet { get; }
        internal PropertyDefinition[] Properties { get; }
    }

    public sealed class ItemId
    {
        public ItemId(string uniqueId) { UniqueId = uniqueId; }
        public string UniqueId { get; }
    }

    public sealed class MimeContent
    {
        internal MimeContent(byte[] content) { Content = content; }
        public byte[] Content { get; }
    }

    public class ServiceResponseException : Exception
    {
        internal ServiceResponseException(string message) : base(message) { }
    }

    public class ExchangeService
    {
        public ExchangeCredentials Credentials { get; set; }
        public Uri Url { get; set; }
        /// <summary>
        /// The impersonated user is kept but never sent with a request here. The EWS Managed API
        /// adds it to each call as the ExchangeImpersonation SOAP header.
        /// </summary>
        public ImpersonatedUserId ImpersonatedUserId { get; set; }

        /// <summary>
        /// GET Url?{name}={id}; the status, the headers and the body of the answer.
        /// </summary>
        internal HttpStatusCode Get(string name, string id, out WebHeaderCollection headers, out byte[] body)
        {
            // A missing Url gives InvalidOperationException in this stub. The EWS Managed API
            // throws ServiceLocalException here.
            if (Url == null)
                throw new InvalidOperationException("The Url of the ExchangeService is not set.");
            var request = (HttpWebRequest)WebRequest.Create(Url.GetLeftPart(UriPartial.Path) + "?" + name + "=" + Uri.EscapeDataString(id ?? ""));
            string token = (Credentials as OAuthCredentials)?.Token;
            if (!string.IsNullOrEmpty(token))
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
            HttpWebResponse response;
            // A failure with no HTTP answer, such as a refused connection, leaves this method as a
            // plain WebException. The EWS Managed API wraps it in ServiceRequestException.
            try { response = (HttpWebResponse)request.GetResponse(); }
            catch (WebException e) when (e.Response is HttpWebResponse) { response = (HttpWebResponse)e.Response; }
            using (response)
            using (var ms = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(ms);
                headers = response.Headers;
                body = ms.ToArray();
                return response.StatusCode;
            }
        }

        /// <summary>
        /// This stub ignores bodyType and additionalProperties and sends one GET per id. An item
        /// attachment here always carries its MIME content. EWS sends all ids in one GetAttachment
        /// request, applies both arguments and returns MimeContent only when it is asked for.
        /// </summary>
        public ServiceResponseCollection<GetAttachmentResponse> GetAttachments(string[] attachmentIds, BodyType? bodyType, PropertySet additionalProperties)
        {
            var responses = new ServiceResponseCollection<GetAttachmentResponse>();
            foreach (string id in attachmentIds)
            {
                HttpStatusCode status = Get("attachment", id, out WebHeaderCollection headers, out byte[] body);
                if (status != HttpStatusCode.OK)
                {
                    responses.Add(new GetAttachmentResponse(null, Errors.FromStatus(status), System.Text.Encoding.UTF8.GetString(body)));
                    continue;
                }
                string name = Uri.UnescapeDataString(headers["X-Attachment-Name"] ?? "");
                Attachment attachment = headers["X-Attachment-Kind"] == "item"
                    ? (Attachment)new ItemAttachment(id, name, new Item(new MimeContent(body)))
                    : new FileAttachment(id, name, body);
                responses.Add(new GetAttachmentResponse(attachment, ServiceError.NoError, ""));
            }
            return responses;
        }
    }

    public enum ServiceError { NoError, ErrorAccessDenied, ErrorItemNotFound, ErrorInternalServerError }

    internal static class Errors
    {
        internal static ServiceError FromStatus(HttpStatusCode status)
        {
            if (status == HttpStatusCode.Unauthorized || status == HttpStatusCode.Forbidden)
                return ServiceError.ErrorAccessDenied;
            return status == HttpStatusCode.NotFound ? ServiceError.ErrorItemNotFound : ServiceError.ErrorInternalServerError;
        }
    }

    public class Item
    {
        internal Item(MimeContent mimeContent) { MimeContent = mimeContent; }
        public MimeContent MimeContent { get; protected set; }
    }

    public sealed class EmailMessage : Item
    {
        private readonly ExchangeService m_Service;
        private readonly ItemId m_Id;

        private EmailMessage(ExchangeService service, ItemId id) : base(null)
        {
            m_Service = service;
            m_Id = id;
        }

        /// <summary>
        /// The message must exist (ServiceResponseException otherwise); Load fetches its content.
        /// </summary>
        public static EmailMessage Bind(ExchangeService service, ItemId id)
        {
            var message = new EmailMessage(service, id);
            // Bind here always loads the MIME content. In the EWS Managed API, Bind without a
            // property set loads the first-class properties, and MimeContent is not one of them.
            message.Load(new PropertySet(ItemSchema.MimeContent));
            return message;
        }

        /// <summary>
        /// The property set passed in is ignored and the MIME content is always fetched. EWS loads
        /// just the properties the set names.
        /// </summary>
        public void Load(PropertySet propertySet)
        {
            HttpStatusCode status = m_Service.Get("item", m_Id.UniqueId, out _, out byte[] body);
            if (status != HttpStatusCode.OK)
                throw new ServiceResponseException(Errors.FromStatus(status) + ": " + System.Text.Encoding.UTF8.GetString(body));
            MimeContent = new MimeContent(body);
        }
    }

    public abstract class Attachment
    {
        internal Attachment(string id, string name) { Id = id; Name = name; }
        public string Id { get; }
        public string Name { get; }
    }

    public sealed class FileAttachment : Attachment
    {
        internal FileAttachment(string id, string name, byte[] content) : base(id, name) { Content = content; }
        public byte[] Content { get; }
    }

    public sealed class ItemAttachment : Attachment
    {
        internal ItemAttachment(string id, string name, Item item) : base(id, name) { Item = item; }
        public Item Item { get; }
    }

    public class ServiceResponse
    {
        internal ServiceResponse(ServiceError error, string message)
        {
            ErrorCode = error;
            ErrorMessage = message ?? "";
            ErrorDetails = new Dictionary<string, string>();
            Result = error == ServiceError.NoError ? ServiceResult.Success : ServiceResult.Error;
        }
        public ServiceResult Result { get; }
        public ServiceError ErrorCode { get; }
        public IDictionary<string, string> ErrorDetails { get; }
        public string ErrorMessage { get; }
    }

    public sealed class GetAttachmentResponse : ServiceResponse
    {
        internal GetAttachmentResponse(Attachment attachment, ServiceError error, string message) : base(error, message) { Attachment = attachment; }
        public Attachment Attachment { get; }
    }

    public sealed class ServiceResponseCollection<TResponse> : IEnumerable<TResponse> where TResponse : ServiceResponse
    {
        private readonly List<TResponse> m_List = new List<TResponse>();
        internal void Add(TResponse response) { m_List.Add(response); }
        public TResponse this[int index] => m_List[index];
        public int Count => m_List.Count;

        /// <summary>
        /// Success when every response succeeded, Error when one failed.
        /// </summary>
        public ServiceResult OverallResult
        {
            get
            {
                foreach (TResponse r in m_List)
                    if (r.Result != ServiceResult.Success)
                        return r.Result;
                return ServiceResult.Success;
            }
        }

        public IEnumerator<TResponse> GetEnumerator() => m_List.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => m_List.GetEnumerator();
    }
}

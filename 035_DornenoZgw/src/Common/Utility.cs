using System;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;

namespace Dorneno.Zgw.Common
{
    /// <summary>
    /// URL and JSON helpers of the ZGW parts.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// The URL of an entity: root/segment[0]/id/segment[1]/... (root/id without segments), the
        /// id in the ZGW form (lower case, with hyphens). E.g. (".../zrc", id, "zaken", "besluiten",
        /// b) gives ".../zrc/zaken/{id}/besluiten/{b}".
        /// </summary>
        public static Uri BuildEntityUrl(string root, Guid id, params string[] segments)
        {
            var parts = new System.Collections.Generic.List<string> { (root ?? string.Empty).TrimEnd('/') };
            if (segments != null && segments.Length > 0)
                parts.Add(segments[0].Trim('/'));
            parts.Add(id.ToString("D"));
            if (segments != null)
                parts.AddRange(segments.Skip(1).Where(s => !string.IsNullOrEmpty(s)).Select(s => s.Trim('/')));
            return new Uri(string.Join("/", parts), UriKind.RelativeOrAbsolute);
        }

        /// <summary>
        /// The object that the JSON text holds; default(T) for empty text or text that is not
        /// JSON of that shape (traced).
        /// </summary>
        public static T DeserializeObject<T>(string json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return default(T);
            try
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            catch (JsonException ex)
            {
                Trace.WriteLine("DeserializeObject<" + typeof(T).Name + ">: " + ex.Message, "WARNING");
                return default(T);
            }
        }
    }

    public static class UrlExtensions
    {
        /// <summary>
        /// The URL with the parts appended: BuildUrl("http://h/api", "v1", "zrcapi") gives
        /// "http://h/api/v1/zrcapi".
        /// </summary>
        public static string BuildUrl(this string baseUrl, params string[] parts)
        {
            string url = (baseUrl ?? string.Empty).TrimEnd('/');
            foreach (string part in parts ?? new string[0])
                if (!string.IsNullOrEmpty(part))
                    url += "/" + part.Trim('/');
            return url;
        }
    }
}

// Stand-in for Microsoft.Exchange.WebServices.Auth.Validation (see ABOUT.md): the Outlook add-in's
// identity token. A token is base64url(JSON payload) + "." + base64url(signature), issued by the
// Exchange stand-in server (Server/); Validate checks the audience and the expiry here and lets the
// issuer (the payload's appctx.amurl) check the signature, so only tokens it issued pass.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using Microsoft.IdentityModel.Claims;
using Newtonsoft.Json.Linq;

namespace Microsoft.Exchange.WebServices.Auth.Validation
{
    public class TokenValidationException : Exception
    {
        public TokenValidationException(string message) : base(message) { }
    }

    public abstract class AuthToken
    {
        protected AuthToken(string raw, JObject payload)
        {
            RawToken = raw;
            Payload = payload;
        }

        internal string RawToken { get; }
        internal JObject Payload { get; }

        public string Audience => (string)Payload["aud"];

        /// <summary>
        /// Reads a token without checking it (Validate checks it).
        /// </summary>
        public static AuthToken Parse(string rawToken)
        {
            string[] parts = (rawToken ?? "").Split('.');
            if (parts.Length != 2)
                throw new ArgumentException("Not an identity token.");
            JObject payload;
            try { payload = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[0]))); }
            catch (Exception e) { throw new ArgumentException("Not an identity token: " + e.Message); }
            if (payload["appctx"] is JObject)
                return new AppIdentityToken(rawToken, payload);
            throw new ArgumentException("Unknown kind of token.");
        }

        internal static byte[] FromBase64Url(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
        }
    }

    public sealed class AppIdentityToken : AuthToken
    {
        internal AppIdentityToken(string raw, JObject payload) : base(raw, payload)
        {
            Claims = new List<IClaimsIdentity>();
        }

        public string UniqueUserIdentification => (string)Payload["appctx"]["msexchuid"];

        public string AuthMetadataUri => (string)Payload["appctx"]["amurl"];

        /// <summary>
        /// Filled by Validate: the identity of the user and, as its actor, the add-in.
        /// </summary>
        public List<IClaimsIdentity> Claims { get; }

        /// <summary>
        /// Throws TokenValidationException unless the token is meant for that add-in URL, has not
        /// expired and its issuer confirms it issued it.
        /// </summary>
        public void Validate(Uri expectedAudience)
        {
            if (!string.Equals((Audience ?? "").TrimEnd('/'), expectedAudience.ToString().TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                throw new TokenValidationException("The token is meant for " + Audience + ", not " + expectedAudience);
            long exp = (long?)Payload["exp"] ?? 0;
            if (DateTimeOffset.UtcNow.ToUnixTimeSeconds() > exp)
                throw new TokenValidationException("The token has expired.");
            if (string.IsNullOrEmpty(AuthMetadataUri))
                throw new TokenValidationException("The token names no issuer.");
            var request = (HttpWebRequest)WebRequest.Create(AuthMetadataUri);
            request.Method = "POST";
            byte[] body = Encoding.UTF8.GetBytes(RawToken);
            request.ContentLength = body.Length;
            using (Stream s = request.GetRequestStream())
                s.Write(body, 0, body.Length);
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    if (response.StatusCode != HttpStatusCode.OK)
                        throw new TokenValidationException("The issuer refused the token.");
            }
            catch (WebException e)
            {
                throw new TokenValidationException("The issuer refused the token: " + e.Message);
            }
            Claims.Clear();
            var addIn = new ClaimsIdentity((string)Payload["appctx"]["appname"] ?? Audience, "AddIn", null);
            Claims.Add(new ClaimsIdentity((string)Payload["appctx"]["displayname"] ?? UniqueUserIdentification, "ExchangeUser", addIn));
        }
    }
}

namespace Microsoft.IdentityModel.Claims
{
    // Stand-in for WIF's Microsoft.IdentityModel.Claims.IClaimsIdentity: the members read.
    public interface IClaimsIdentity
    {
        string Name { get; }
        string Label { get; }
        string NameClaimType { get; }
        string RoleClaimType { get; }
        IClaimsIdentity Actor { get; }
    }

    public class ClaimsIdentity : IClaimsIdentity
    {
        public const string DefaultNameClaimType = "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/name";
        public const string DefaultRoleClaimType = "http://schemas.microsoft.com/ws/2008/06/identity/claims/role";

        public ClaimsIdentity(string name, string label, IClaimsIdentity actor)
        {
            Name = name;
            Label = label;
            Actor = actor;
        }

        public string Name { get; }
        public string Label { get; }
        public string NameClaimType => DefaultNameClaimType;
        public string RoleClaimType => DefaultRoleClaimType;
        public IClaimsIdentity Actor { get; }
    }
}

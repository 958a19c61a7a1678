/*
 * Converts between standard Base64 and a URL-safe form that uses '-' and '_' in place of '+' and
 * '/' and drops the '=' padding.
 */
using System;

namespace Dorneno.Post.Messaging
{
    public static class UrlHelper
    {
        public static string ToUrlSafe(string base64)
        {
            if (string.IsNullOrEmpty(base64)) return string.Empty;
            return base64.Replace('+', '-').Replace('/', '_').TrimEnd('=');
        }

        public static string FromUrlSafe(string urlSafe)
        {
            if (string.IsNullOrEmpty(urlSafe)) return string.Empty;
            string s = urlSafe.Replace('-', '+').Replace('_', '/');
            // Padding is restored from the length: 22 characters (remainder 2) gain "==" to become
            // 24, and remainder 3 gains one "=".
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
                default: break;
            }
            return s;
        }
    }
}

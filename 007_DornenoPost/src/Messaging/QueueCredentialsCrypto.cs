/*
 * Recovers a plaintext storage account key from an envelope string and an API key. The envelope is
 * read as 22 URL-safe characters of IV followed by URL-safe ciphertext, and UrlHelper.FromUrlSafe
 * turns both back into standard Base64. The decryption token is derived from the API key, and all
 * three are handed to Cryptography.TryDecrypt. DecryptAccountKeyOrThrow wraps the Try form and
 * throws instead of returning false.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using BAG.Shared;

namespace Dorneno.Post.Messaging
{
    public static class QueueCredentialsCrypto
    {
        public static string DeriveTokenFromApiKey(string apiKey)
        {
            // An API key that is empty or only whitespace also raises ArgumentNullException.
            if (string.IsNullOrWhiteSpace(apiKey)) throw new ArgumentNullException(nameof(apiKey));
            using SHA256 sha = SHA256.Create();
            byte[] source = Encoding.UTF8.GetBytes(apiKey);
            byte[] hash = sha.ComputeHash(source);
            // The token is the first 24 of SHA-256's 32 bytes, which encode to exactly 32 Base64
            // characters with no padding.
            byte[] slice = new byte[24];
            Buffer.BlockCopy(hash, 0, slice, 0, 24);
            return Convert.ToBase64String(slice);
        }

        public static bool TryDecryptAccountKey(string envelope, string apiKey, out string accountKey)
        {
            accountKey = null;
            if (string.IsNullOrEmpty(envelope) || envelope.Length < 22) return false;
            string ivUrl = envelope.Substring(0, 22);
            string ctUrl = envelope.Substring(22);
            string iv64 = UrlHelper.FromUrlSafe(ivUrl);
            string ct64 = UrlHelper.FromUrlSafe(ctUrl);
            // A short envelope returns false, but an empty API key throws here instead.
            string token64 = DeriveTokenFromApiKey(apiKey);
            return Cryptography.TryDecrypt(ct64, token64, iv64, out accountKey);
        }

        public static string DecryptAccountKeyOrThrow(string envelope, string apiKey)
        {
            if (TryDecryptAccountKey(envelope, apiKey, out string key)) return key;
            throw new InvalidOperationException("Failed to decrypt storage account key (invalid envelope or API key).");
        }
    }
}

/*
 * Checks the envelope format the account-key decryption accepts: the URL-safe IV followed by the
 * URL-safe ciphertext, both made under a token derived from the API key.
 */
using System;
using BAG.Shared;
using Dorneno.Post.Messaging;
using Xunit;

namespace Backend.Tests.DornenoPost
{
    public class QueueCredentialsCryptoTests
    {
        [Fact]
        public void EnvelopeIsUrlSafeIvThenCiphertextUnderTheApiKeyToken()
        {
            string cipher = Cryptography.Encrypt("account-key", QueueCredentialsCrypto.DeriveTokenFromApiKey("api-key"), out string iv);
            string envelope = UrlHelper.ToUrlSafe(iv) + UrlHelper.ToUrlSafe(cipher);
            Assert.Equal("account-key", QueueCredentialsCrypto.DecryptAccountKeyOrThrow(envelope, "api-key"));

            // A 21-character prefix of the envelope makes the Try form return false, while an
            // empty envelope makes the throwing form raise InvalidOperationException.
            Assert.False(QueueCredentialsCrypto.TryDecryptAccountKey(envelope.Substring(0, 21), "api-key", out _));
            Assert.Throws<InvalidOperationException>(() => QueueCredentialsCrypto.DecryptAccountKeyOrThrow("", "api-key"));
        }
    }
}

/*
 * Checks that text encrypted under a generated 32-character key decrypts back with the returned
 * IV, and that a salted hash matches the same password under that salt but not another.
 */
using BAG.Shared;
using Xunit;

namespace Backend.Tests.BAGShared
{
    public class CryptographyTests
    {
        [Fact] // J34
        public void EncryptDecryptRoundTripAndHashCheck()
        {
            string key = Cryptography.GenerateString(32);
            string cipher = Cryptography.Encrypt("geheim", key, out string iv);
            Assert.Equal("geheim", Cryptography.Decrypt(cipher, key, iv));
            string hash = Cryptography.Hash("pw", out string salt);
            Assert.True(Cryptography.SlowEquals(hash, Cryptography.Hash("pw", salt)));
            Assert.False(Cryptography.SlowEquals(hash, Cryptography.Hash("pw2", salt)));
        }
    }
}

using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Dorneno.SAML.Common
{
    /// <summary>
    /// Rijndael (AES, 256-bit key, CBC, PKCS7) for settings and for values sent to the identity
    /// provider. Cipher text is base64 of a random 16-byte IV followed by the encrypted UTF-8 text;
    /// the key is the SHA-256 of a key text. RijnDaelEncrypt(value) uses the key text of the setting
    /// RIJNDAELKEY, so RijndaelDecrypt(RijnDaelEncrypt(v), setting RIJNDAELKEY) gives v back.
    /// </summary>
    public static class Encryption
    {
        public const string KEYSETTING = "RIJNDAELKEY";

        /// <summary>
        /// Throws FormatException when the text is not base64 and CryptographicException when it is
        /// not cipher text of this key (callers use that to fall back to the plain value).
        /// </summary>
        public static string RijndaelDecrypt(string sCipher, string sKey)
        {
            byte[] abData = Convert.FromBase64String(sCipher);
            if (abData.Length < 32 || abData.Length % 16 != 0)
            {
                throw new CryptographicException("Not a cipher text");
            }
            using (RijndaelManaged rijndael = CreateRijndael(sKey))
            {
                byte[] abIV = new byte[16];
                Array.Copy(abData, abIV, 16);
                rijndael.IV = abIV;
                using (ICryptoTransform decryptor = rijndael.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(abData, 16, abData.Length - 16));
                }
            }
        }

        /// <summary>
        /// Encrypts with the key text of the setting RIJNDAELKEY; CryptographicException when it is not set.
        /// </summary>
        public static string RijnDaelEncrypt(string sPlain)
        {
            string sKey = Configuration.GetSetting(KEYSETTING, null);
            if (string.IsNullOrEmpty(sKey))
            {
                throw new CryptographicException("No encryption key: set " + KEYSETTING);
            }
            return RijndaelEncrypt(sPlain, sKey);
        }

        private static string RijndaelEncrypt(string sPlain, string sKey)
        {
            using (RijndaelManaged rijndael = CreateRijndael(sKey))
            {
                rijndael.GenerateIV();
                using (ICryptoTransform encryptor = rijndael.CreateEncryptor())
                using (MemoryStream ms = new MemoryStream())
                {
                    ms.Write(rijndael.IV, 0, rijndael.IV.Length);
                    byte[] abPlain = Encoding.UTF8.GetBytes(sPlain ?? string.Empty);
                    byte[] abCipher = encryptor.TransformFinalBlock(abPlain, 0, abPlain.Length);
                    ms.Write(abCipher, 0, abCipher.Length);
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        private static RijndaelManaged CreateRijndael(string sKey)
        {
            RijndaelManaged rijndael = new RijndaelManaged();
            rijndael.BlockSize = 128;
            rijndael.Mode = CipherMode.CBC;
            rijndael.Padding = PaddingMode.PKCS7;
            using (SHA256 sha = SHA256.Create())
            {
                rijndael.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(sKey ?? string.Empty));
            }
            return rijndael;
        }
    }
}

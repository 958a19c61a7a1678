/*
 * Provides AES encryption and PBKDF2 password hashing. The string overloads Base64-decode keys and
 * IVs, UTF-8-encode text, call the byte overloads and Base64-encode the results. Encrypt returns
 * the random IV the AES object created, so the caller must keep it and pass it to Decrypt with the
 * same key. Hash and salt sizes and iteration counts come from the HashParams given at
 * construction.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BAG.Shared
{
	public class CryptographyProvider : ICryptographyProvider
	{
		private readonly HashParams hashParams;

		/// <summary>
		/// Holds the shared HashParams.Default object itself, so later edits to Default change this
		/// provider's hashing.
		/// </summary>
		public CryptographyProvider() : this(HashParams.Default)
		{
		}

		public CryptographyProvider(HashParams hashParams)
		{
			this.hashParams = hashParams;
		}

		public string GenerateString(int size)
		{
			// Base64 needs four characters per three bytes, so a size of 32 gives 44 characters,
			// which is usable as a 256-bit key string for Encrypt.
			var randomBytes = new byte[size];
			using (var rng = new RNGCryptoServiceProvider())
			{
				rng.GetBytes(randomBytes);
			}
			return Convert.ToBase64String(randomBytes);
		}

		public string Encrypt(string value, string key, out string initVector)
		{
			var clearTextBytes = Encoding.UTF8.GetBytes(value);
			var keyBytes = Convert.FromBase64String(key);
			byte[] initVectorBytes;
			clearTextBytes = Encrypt(clearTextBytes, keyBytes, out initVectorBytes);
			initVector = Convert.ToBase64String(initVectorBytes);
			return Convert.ToBase64String(clearTextBytes, Base64FormattingOptions.None);
		}

		public byte[] Encrypt(byte[] data, byte[] key, out byte[] initVector)
		{
			using (var cryptoProvider = new AesCryptoServiceProvider())
			{
				cryptoProvider.Key = key;
				// The key must be 16, 24 or 32 bytes. A new AES object is made on each call, so
				// the IV read here is a fresh random 16-byte block.
				initVector = cryptoProvider.IV;
				using (var encryptor = cryptoProvider.CreateEncryptor())
				{
					return Encrypt(data, encryptor);
				}
			}
		}

		public string Decrypt(string value, string key, string initVector)
		{
			var encryptedBytes = Convert.FromBase64String(value);
			var keyBytes = Convert.FromBase64String(key);
			var initVectorBytes = Convert.FromBase64String(initVector);
			var text = Decrypt(encryptedBytes, keyBytes, initVectorBytes);
			return Encoding.UTF8.GetString(text);
		}

		public byte[] Decrypt(byte[] data, byte[] key, byte[] initVector)
		{
			using (var cryptoProvider = new AesCryptoServiceProvider())
			{
				cryptoProvider.Key = key;
				cryptoProvider.IV = initVector;
				using (var decryptor = cryptoProvider.CreateDecryptor())
				{
					return Decrypt(data, decryptor);
				}
			}
		}

		public bool TryDecrypt(string value, string key, string initVector, out string result)
		{
			try
			{
				// Only the ciphertext is checked up front, and a malformed key or IV still throws
				// FormatException. A wrong key or IV usually ends as a CryptographicException that
				// is traced and turned into false.
				if (IsBase64Encoded(value))
				{
					result = Decrypt(value, key, initVector);
					return true;
				}
			}
			catch (CryptographicException e)
			{
				Trace.WriteLine(e);
			}
			result = null;
			return false;
		}

		public string Hash(string password, string salt)
		{
			var saltBytes = Convert.FromBase64String(salt);
			var saltyPasswordHasher = new Rfc2898DeriveBytes(password, saltBytes, hashParams.Iterations);
			// The same password, salt and HashParams always give the same string. With the
			// defaults this is 20 bytes, which is 28 Base64 characters.
			var hash = saltyPasswordHasher.GetBytes(hashParams.HashSize);
			return Convert.ToBase64String(hash);
		}

		public string Hash(string password, out string salt)
		{
			// Rfc2898DeriveBytes generates SaltSize random salt bytes, and they are returned so
			// the other overload can later recompute the hash.
			var saltyPasswordHasher = new Rfc2898DeriveBytes(password, hashParams.SaltSize, hashParams.Iterations);
			var hash = saltyPasswordHasher.GetBytes(hashParams.HashSize);
			var saltBytes = saltyPasswordHasher.Salt;
			salt = Convert.ToBase64String(saltBytes);
			return Convert.ToBase64String(hash);
		}

		private static byte[] Encrypt(byte[] data, ICryptoTransform encryptor)
		{
			using (var ms = new MemoryStream())
			{
				using (var cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
				{
					cs.Write(data, 0, data.Length);
					// This writes the final padded block, which would otherwise be missing when
					// ToArray runs.
					cs.FlushFinalBlock();
					return ms.ToArray();
				}
			}
		}

		private static byte[] Decrypt(byte[] encryptedData, ICryptoTransform decryptor)
		{
			// Plaintext is never longer than its ciphertext. For example, 32 encrypted bytes
			// holding 20 plaintext bytes read back 20, and TrimBuffer drops the other 12.
			var buffer = new byte[encryptedData.Length];
			using (var ms = new MemoryStream(encryptedData))
			{
				using (var cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
				{
					var length = 0;
					int read;
					while ((read = cs.Read(buffer, length, buffer.Length - length)) > 0)
						length += read;
					return TrimBuffer(buffer, length);
				}
			}
		}

		private static byte[] TrimBuffer(byte[] buffer, int length)
		{
			var result = new byte[length];
			Buffer.BlockCopy(buffer, 0, result, 0, length);
			return result;
		}

		private static bool IsBase64Encoded(string value)
		{
			try
			{
				Convert.FromBase64String(value);
				return true;
			}
			catch (FormatException)
			{
				return false;
			}
		}
	}
}

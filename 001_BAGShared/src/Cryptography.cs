/*
 * Static entry point that forwards encryption, decryption, hashing and random-string calls to one
 * shared Provider, and adds constant-time comparison helpers. The obsolete size and iteration
 * setters edit a private HashParams object and, when the value changes, replace Provider with a
 * new CryptographyProvider built from it. Later calls then use the new settings. Until a setter
 * runs, Provider uses HashParams.Default.
 */
using System;

namespace BAG.Shared
{
	public static class Cryptography
	{
		#region Obsolete/Backwards compatible

		[Obsolete("Provided for backwards compatibility only.")]
		private static readonly HashParams HashParams = new HashParams();

		[Obsolete("Use a HashParams object to create a CryptographyProvider instance.")]
		public static int HashSize
		{
			get { return HashParams.HashSize; }
			set
			{
				// An unchanged value leaves Provider alone. Each real change builds a fresh
				// provider that holds this same HashParams object.
				if (value == HashParams.HashSize)
					return;
				HashParams.HashSize = value;
				Provider = new CryptographyProvider(HashParams);
			}
		}

		[Obsolete("Use a HashParams object to create a CryptographyProvider instance.")]
		public static int SaltSize
		{
			get { return HashParams.SaltSize; }
			set
			{
				if (value == HashParams.SaltSize)
					return;
				HashParams.SaltSize = value;
				Provider = new CryptographyProvider(HashParams);
			}
		}

		[Obsolete("Use a HashParams object to create a CryptographyProvider instance.")]
		public static int Iterations
		{
			get { return HashParams.Iterations; }
			set
			{
				if (value == HashParams.Iterations)
					return;
				HashParams.Iterations = value;
				Provider = new CryptographyProvider(HashParams);
			}
		}

		public static string GenerateString(int size)
		{
			return Provider.GenerateString(size);
		}

		public static string Encrypt(string value, string key, out string initVector)
		{
			return Provider.Encrypt(value, key, out initVector);
		}

		public static byte[] Encrypt(byte[] data, byte[] key, out byte[] initVector)
		{
			return Provider.Encrypt(data, key, out initVector);
		}

		public static string Decrypt(string value, string key, string initVector)
		{
			return Provider.Decrypt(value, key, initVector);
		}

		public static byte[] Decrypt(byte[] data, byte[] key, byte[] initVector)
		{
			return Provider.Decrypt(data, key, initVector);
		}

		public static bool TryDecrypt(string value, string key, string initVector, out string result)
		{
			return Provider.TryDecrypt(value, key, initVector, out result);
		}

		public static string Hash(string password, string salt)
		{
			return Provider.Hash(password, salt);
		}

		public static string Hash(string password, out string salt)
		{
			return Provider.Hash(password, out salt);
		}

		#endregion

		#region Newer Provider-based approach

		/// <summary>
		/// Only the obsolete setters above replace it. The private setter keeps outside callers
		/// from swapping it.
		/// </summary>
		public static ICryptographyProvider Provider { get; private set; } = new CryptographyProvider();

		#endregion

		#region Utilities

		public static bool SlowEquals(string a, string b)
		{
			// Each string is Base64-decoded and the bytes are compared, so text that is not Base64
			// throws FormatException.
			if (a == null)
				throw new ArgumentNullException("a");
			if (b == null)
				throw new ArgumentNullException("b");
			var byteArrayComparer = new SlowByteArrayEqualityComparer();
			var comparer = new Base64StringEqualityComparer(byteArrayComparer);
			return comparer.Equals(a, b);
		}

		public static bool SlowEquals(byte[] a, byte[] b)
		{
			// There is no null check here, and the comparer reads both lengths, so both arrays
			// must be non-null.
			var comparer = new SlowByteArrayEqualityComparer();
			return comparer.Equals(a, b);
		}

		#endregion
	}
}

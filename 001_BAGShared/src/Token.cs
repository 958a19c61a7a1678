/*
 * Generate encrypts a fixed prefix plus the UTC time as 16 hex digits. IsValid decrypts the token,
 * checks the prefix and accepts times within five minutes in either direction.
 */
using System;

namespace BAG.Shared
{
	public class Token
	{
		private const string HASH_TOKEN = "<HASH_TOKEN>",
			CRYPTO_KEY = "<BASE64_CRYPTO_KEY>";
		private const int IVLENGTH = 22, VALIDITY_MINUTES = 5;


		public static string Generate(DateTime atTime = default(DateTime))
		{
			if (atTime == default(DateTime))
				atTime = DateTime.UtcNow;
			var text = Cryptography.Encrypt(String.Concat(HASH_TOKEN, atTime.Ticks.ToString("X16")), CRYPTO_KEY, out var iv);
			// A 16-byte IV encodes to 24 Base64 characters ending in "==". Trimming leaves exactly
			// IVLENGTH (22), which IsValid uses to split the token.
			return iv.TrimEnd('=') + text.TrimEnd('=');
		}

		public static bool IsValid(string token, DateTime atTime = default(DateTime))
		{
			try
			{
				if (atTime == default(DateTime))
					atTime = DateTime.UtcNow;
				if (token != null && token.Length > IVLENGTH)
				{
					var iv = token.Substring(0, IVLENGTH) + "==";
					var encrypted = token.Substring(IVLENGTH) + "=";
					if (Cryptography.TryDecrypt(encrypted, CRYPTO_KEY, iv, out var response))
					{
						if (response != null && response.StartsWith(HASH_TOKEN))
						{
							var ticks = response.Substring(HASH_TOKEN.Length);
							if (ticks.Length == 16)
							{
								var tks = Convert.ToInt64(ticks, 16);
								var tokenTime = new DateTime(tks, DateTimeKind.Utc);
								var diff = atTime.Subtract(tokenTime);
								// Future times count too: four minutes either side passes and five
								// fails. Any exception, such as from non-hex digits, ends in
								// false.
								return Math.Abs(diff.TotalMinutes) < VALIDITY_MINUTES;
							}
						}
					}
				}
			}
			catch
			{
			}
			return false;
		}
	}
}

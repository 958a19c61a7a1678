using System;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Converters and helpers shared by the whole product.
	/// </summary>
	public static partial class DornenoGlobal
	{
		private const string TIMESTAMP_FORMAT = "yyyyMMddHHmmss";

		#region Converters

		/// <summary>
		/// The value as trimmed text; "" for null and DBNull.
		/// </summary>
		public static string ConvertNullAndTrim(object oValue)
		{
			if (oValue == null || oValue is DBNull)
				return "";
			return Convert.ToString(oValue, CultureInfo.InvariantCulture).Trim();
		}

		/// <summary>
		/// The value as a number; 0 for null, DBNull and text that is not a number.
		/// </summary>
		public static int ConvertNullToInt32(object oValue)
		{
			if (oValue == null || oValue is DBNull)
				return 0;
			if (oValue is string)
			{
				decimal d;
				if (decimal.TryParse(((string)oValue).Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out d))
					return (int)d;
				return 0;
			}
			try
			{
				return Convert.ToInt32(oValue, CultureInfo.InvariantCulture);
			}
			catch
			{
				return 0;
			}
		}

		/// <summary>
		/// True for true, a number other than 0 and the texts "1", "-1", "true", "yes", "y".
		/// </summary>
		public static bool ConvertNullToBool(object oValue)
		{
			if (oValue == null || oValue is DBNull)
				return false;
			if (oValue is bool)
				return (bool)oValue;
			string s = ConvertNullAndTrim(oValue).ToLowerInvariant();
			if (s == "true" || s == "yes" || s == "y")
				return true;
			decimal d;
			return decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out d) && d != 0;
		}

		/// <summary>
		/// The value as a date; DateTime.MinValue for null, DBNull and text that is not a date
		/// (a timestamp yyyyMMddHHmmss or a date the invariant culture reads).
		/// </summary>
		public static DateTime ConvertNullToDate(object oValue)
		{
			if (oValue == null || oValue is DBNull)
				return DateTime.MinValue;
			if (oValue is DateTime)
				return (DateTime)oValue;
			string s = ConvertNullAndTrim(oValue);
			if (IsTimestamp(s))
				return TimestampToDate(s);
			DateTime dt;
			if (DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
				return dt;
			return DateTime.MinValue;
		}

		#endregion Converters

		#region Timestamps and keys

		/// <summary>
		/// Now as a timestamp yyyyMMddHHmmss.
		/// </summary>
		public static string TimestampString()
		{
			return TimestampString(DateTime.Now);
		}

		public static string TimestampString(DateTime dt)
		{
			return dt.ToString(TIMESTAMP_FORMAT, CultureInfo.InvariantCulture);
		}

		/// <summary>
		/// True for a valid timestamp yyyyMMddHHmmss.
		/// </summary>
		public static bool IsTimestamp(string sTimestamp)
		{
			DateTime dt;
			return sTimestamp != null && sTimestamp.Length == TIMESTAMP_FORMAT.Length
				&& DateTime.TryParseExact(sTimestamp, TIMESTAMP_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt);
		}

		/// <summary>
		/// The date of a timestamp yyyyMMddHHmmss (local time); DateTime.MinValue when it is not one.
		/// </summary>
		public static DateTime TimestampToDate(string sTimestamp)
		{
			DateTime dt;
			if (IsTimestamp(sTimestamp) && DateTime.TryParseExact(sTimestamp, TIMESTAMP_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out dt))
				return DateTime.SpecifyKind(dt, DateTimeKind.Local);
			return DateTime.MinValue;
		}

		/// <summary>
		/// The date of a timestamp that was made from a UTC time (Kind Utc); DateTime.MinValue
		/// when it is not one.
		/// </summary>
		public static DateTime TimestampToDateUTC(string sTimestamp)
		{
			DateTime dt;
			if (IsTimestamp(sTimestamp) && DateTime.TryParseExact(sTimestamp, TIMESTAMP_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
				return DateTime.SpecifyKind(dt, DateTimeKind.Utc);
			return DateTime.MinValue;
		}

		/// <summary>
		/// A new item key: 32 upper-case hexadecimal characters.
		/// </summary>
		public static string DornenoGetUID()
		{
			return Guid.NewGuid().ToString("N").ToUpperInvariant();
		}

		#endregion Timestamps and keys

		#region Text and paths

		/// <summary>
		/// Joins a folder and a (relative) path with one separator between them.
		/// </summary>
		public static string AssemblePath(string sPath1, string sPath2)
		{
			sPath1 = sPath1 ?? "";
			sPath2 = sPath2 ?? "";
			if (sPath1.Length == 0)
				return sPath2;
			if (sPath2.Length == 0)
				return sPath1;
			return sPath1.TrimEnd('\\', '/') + Path.DirectorySeparatorChar + sPath2.TrimStart('\\', '/');
		}

		/// <summary>
		/// Text made safe for XML content and attributes.
		/// </summary>
		public static string XmlEncode(string sText)
		{
			return SecurityElement.Escape(sText ?? "");
		}

		#endregion Text and paths

		#region Processes and system

		/// <summary>
		/// True when the command line holds /console (a service program run in a console).
		/// </summary>
		public static bool RunningAsConsoleApp()
		{
			foreach (string sArg in Environment.GetCommandLineArgs())
				if (string.Compare(sArg, "/console", true) == 0 || string.Compare(sArg, "-console", true) == 0)
					return true;
			return false;
		}

		/// <summary>
		/// Prepares a process so that its output and errors go to Trace (before Start()).
		/// </summary>
		public static void InitCaptureProcessOutput(Process p)
		{
			p.StartInfo.UseShellExecute = false;
			p.StartInfo.CreateNoWindow = true;
			p.StartInfo.RedirectStandardOutput = true;
			p.StartInfo.RedirectStandardError = true;
			p.OutputDataReceived += (sender, e) => { if (e.Data != null) Trace.WriteLine(e.Data); };
			p.ErrorDataReceived += (sender, e) => { if (e.Data != null) Trace.WriteLine(e.Data, "ERROR"); };
		}

		/// <summary>
		/// Starts reading the output of a process prepared by InitCaptureProcessOutput (after Start()).
		/// </summary>
		public static void BeginCaptureProcessOutput(Process p)
		{
			p.BeginOutputReadLine();
			p.BeginErrorReadLine();
		}

		/// <summary>
		/// Creates the registry key under the root when it is missing.
		/// </summary>
		public static void CheckRegistryPath(RegistryKey rkRoot, string sPath)
		{
			using (RegistryKey rk = rkRoot.CreateSubKey(sPath))
			{
			}
		}

		#endregion Processes and system

		#region Encryption

		/// <summary>
		/// Decrypts a value encrypted with AES (CBC, PKCS7): base64 of the 16-byte IV followed by
		/// the cipher text. The key is the SHA-256 of the setting DORNENO_CRYPT_KEY (appSettings,
		/// else the environment variable of that name).
		/// </summary>
		public static string DornenoDecrypt(string sEncrypted)
		{
			string sKey = ConfigurationManager.AppSettings["DORNENO_CRYPT_KEY"];
			if (string.IsNullOrEmpty(sKey))
				sKey = Environment.GetEnvironmentVariable("DORNENO_CRYPT_KEY");
			if (string.IsNullOrEmpty(sKey))
				throw new CryptographicException("No decryption key: set DORNENO_CRYPT_KEY");
			byte[] bData = Convert.FromBase64String(sEncrypted);
			using (Aes aes = Aes.Create())
			using (SHA256 sha = SHA256.Create())
			{
				aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(sKey));
				byte[] bIV = new byte[16];
				Array.Copy(bData, bIV, 16);
				aes.IV = bIV;
				using (ICryptoTransform ct = aes.CreateDecryptor())
					return Encoding.UTF8.GetString(ct.TransformFinalBlock(bData, 16, bData.Length - 16));
			}
		}

		#endregion Encryption
	}
}

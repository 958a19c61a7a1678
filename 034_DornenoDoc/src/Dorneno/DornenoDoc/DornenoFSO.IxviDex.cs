using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// File helpers that 027's mail service calls.
	/// </summary>
	public static partial class DornenoFSO
	{
		/// <summary>
		/// The file can be opened for reading while others hold it with the given sharing (false
		/// while a writer still has it locked, or when it is not there).
		/// </summary>
		public static bool CanBeOpened(string sPath, FileShare share)
		{
			try
			{
				using (new FileStream(sPath, FileMode.Open, FileAccess.Read, share))
					return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// The outbox files matching the pattern that were last written at or before dtUntil,
		/// oldest first (by name when equal); none when the folder is not there.
		/// </summary>
		public static string[] GetEmailFiles(string sDirectory, string sPattern, DateTime dtUntil)
		{
			if (!Directory.Exists(sDirectory))
				return new string[0];
			return new DirectoryInfo(sDirectory).GetFiles(sPattern)
				.Where(fi => fi.LastWriteTime <= dtUntil)
				.OrderBy(fi => fi.LastWriteTime).ThenBy(fi => fi.Name, StringComparer.OrdinalIgnoreCase)
				.Select(fi => fi.FullName).ToArray();
		}

		public static string ReadAllText(string sPath, Encoding encoding)
		{
			return File.ReadAllText(sPath, encoding);
		}
	}
}

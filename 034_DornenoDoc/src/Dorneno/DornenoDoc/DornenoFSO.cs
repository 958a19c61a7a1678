using System;
using System.Diagnostics;
using System.IO;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// File system helpers on local paths.
	/// </summary>
	public static partial class DornenoFSO
	{
		public static bool FileExists(string sPath)
		{
			return File.Exists(sPath);
		}

		public static bool DirectoryExists(string sPath)
		{
			return Directory.Exists(sPath);
		}

		public static void CreateDirectory(string sPath)
		{
			Directory.CreateDirectory(sPath);
		}

		/// <summary>
		/// Deletes a file; true when it is gone (also when it was not there).
		/// </summary>
		public static bool DeleteFile(string sPath)
		{
			try
			{
				if (File.Exists(sPath))
					File.Delete(sPath);
				return true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("DeleteFile " + sPath + ": " + ex.Message, "ERROR");
				return false;
			}
		}

		public static void CopyFile(string sSource, string sTarget)
		{
			CopyFile(sSource, sTarget, true); // as FileSystemObject.CopyFile: replaces the target (027's InsertResendStamp copies onto its placeholder)
		}

		public static void CopyFile(string sSource, string sTarget, bool bOverwrite)
		{
			File.Copy(sSource, sTarget, bOverwrite);
		}

		/// <summary>
		/// Moves a file, replacing the target.
		/// </summary>
		public static void MoveFile(string sSource, string sTarget)
		{
			if (File.Exists(sTarget))
				File.Delete(sTarget);
			File.Move(sSource, sTarget);
		}

		/// <summary>
		/// Size of a file in bytes; 0 when it is not there.
		/// </summary>
		public static long FileLength(string sPath)
		{
			FileInfo fi = new FileInfo(sPath);
			return fi.Exists ? fi.Length : 0L;
		}

		/// <summary>
		/// The files of a folder (full paths); none when the folder is not there.
		/// </summary>
		public static string[] GetFiles(string sDirectory)
		{
			return GetFiles(sDirectory, "*");
		}

		public static string[] GetFiles(string sDirectory, string sPattern)
		{
			if (!Directory.Exists(sDirectory))
				return new string[0];
			return Directory.GetFiles(sDirectory, sPattern);
		}
	}
}

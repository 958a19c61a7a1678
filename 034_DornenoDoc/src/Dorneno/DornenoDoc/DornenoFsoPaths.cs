using System;
using System.Diagnostics;
using System.IO;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// File system helpers on local paths (the spelling that the newer code uses; its file name
	/// differs from DornenoFSO.cs in more than case, as MSBuild ignores case).
	/// </summary>
	public static partial class DornenoFso
	{
		public static bool FileExists(string sPath)
		{
			return File.Exists(sPath);
		}

		public static bool DirectoryExists(string sPath)
		{
			return Directory.Exists(sPath);
		}

		/// <summary>
		/// Deletes a file; true when it is gone (also when it was not there).
		/// </summary>
		public static bool DeleteFile(string sPath)
		{
			return DornenoFSO.DeleteFile(sPath);
		}

		/// <summary>
		/// True when the folder holds no file and no folder.
		/// </summary>
		public static bool LocalDirectoryIsEmpty(string sPath)
		{
			return Directory.GetFileSystemEntries(sPath).Length == 0;
		}

		/// <summary>
		/// Deletes a folder with what it holds; true when it is gone.
		/// </summary>
		public static bool DeleteDirectory(string sPath)
		{
			try
			{
				if (Directory.Exists(sPath))
					Directory.Delete(sPath, true);
				return true;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("DeleteDirectory " + sPath + ": " + ex.Message, "ERROR");
				return false;
			}
		}

		public static DateTime GetLastWriteTime(string sPath)
		{
			return File.GetLastWriteTime(sPath);
		}

		/// <summary>
		/// The path without separators at its start and end.
		/// </summary>
		public static string TrimPath(string sPath)
		{
			return (sPath ?? "").Trim().Trim('\\', '/');
		}
	}
}

namespace System.IO
{
	/// <summary>
	/// Temporary files in a given folder.
	/// </summary>
	public static class DornenoTempFile
	{
		/// <summary>
		/// Creates an empty file with a new name (extension .tmp) in the folder, creating the
		/// folder when needed, and returns its path.
		/// </summary>
		public static string GetTempFileName(string sDirectory)
		{
			return GetTempFileName(sDirectory, ".tmp");
		}

		/// <param name="sExtension">extension of the name, with or without its dot</param>
		public static string GetTempFileName(string sDirectory, string sExtension)
		{
			if (string.IsNullOrEmpty(sDirectory))
				sDirectory = Path.GetTempPath();
			Directory.CreateDirectory(sDirectory);
			if (!string.IsNullOrEmpty(sExtension) && !sExtension.StartsWith("."))
				sExtension = "." + sExtension;
			while (true)
			{
				string sPath = Path.Combine(sDirectory, "dor" + Guid.NewGuid().ToString("N").Substring(0, 12) + sExtension);
				try
				{
					using (new FileStream(sPath, FileMode.CreateNew, FileAccess.Write))
					{
					}
					return sPath;
				}
				catch (IOException)
				{
					if (File.Exists(sPath))
						continue;
					throw;
				}
			}
		}
	}
}

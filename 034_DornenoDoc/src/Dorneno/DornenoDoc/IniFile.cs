using System;
using System.IO;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Reads an ini file ([section], key=value; lines starting with ; or # are comments).
	/// Sections and keys are found without regard to case.
	/// </summary>
	public class IniFile
	{
		private string m_sPath;
		private Config m_Config;

		/// <param name="config">settings of the App the file belongs to (may be null)</param>
		public IniFile(string sPath, Config config)
		{
			m_sPath = sPath;
			m_Config = config;
		}

		/// <summary>
		/// The value of the key in the section, without surrounding quotes; "" when there is none.
		/// </summary>
		public string IniReadValue(string sSection, string sKey)
		{
			if (!File.Exists(m_sPath))
				return "";
			bool bInSection = false;
			foreach (string sRaw in File.ReadAllLines(m_sPath))
			{
				string sLine = sRaw.Trim();
				if (sLine.Length == 0 || sLine.StartsWith(";") || sLine.StartsWith("#"))
					continue;
				if (sLine.StartsWith("[") && sLine.EndsWith("]"))
				{
					bInSection = string.Compare(sLine.Substring(1, sLine.Length - 2).Trim(), sSection, true) == 0;
					continue;
				}
				int iPos = sLine.IndexOf('=');
				if (bInSection && iPos > 0 && string.Compare(sLine.Substring(0, iPos).Trim(), sKey, true) == 0)
				{
					string sValue = sLine.Substring(iPos + 1).Trim();
					if (sValue.Length >= 2 && sValue.StartsWith("\"") && sValue.EndsWith("\""))
						sValue = sValue.Substring(1, sValue.Length - 2);
					return sValue;
				}
			}
			return "";
		}
	}
}

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Abstractions;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Helpers that 027's mail service calls: text and HTML conversions, hashes, file names,
	/// encodings and the custom properties of Office files.
	/// </summary>
	public static partial class DornenoGlobal
	{
		private const string CUSTOM_PROPERTIES_PART = "docProps/custom.xml";
		private const string NS_CUSTOM = "http://schemas.openxmlformats.org/officeDocument/2006/custom-properties";
		private const string NS_VT = "http://schemas.openxmlformats.org/officeDocument/2006/docPropsVTypes";
		private static readonly IFileSystem s_FileSystem = new FileSystem();

		/// <summary>
		/// The file system that the mail service's file access goes through.
		/// </summary>
		public static IFileSystem FileSystem
		{
			get { return s_FileSystem; }
		}

		/// <summary>
		/// MD5 of the UTF-8 bytes of the text, as 32 lower-case hexadecimal characters.
		/// </summary>
		public static string MD5(string sText)
		{
			using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
			{
				byte[] b = md5.ComputeHash(Encoding.UTF8.GetBytes(sText ?? ""));
				StringBuilder sb = new StringBuilder();
				foreach (byte x in b)
					sb.Append(x.ToString("x2"));
				return sb.ToString();
			}
		}

		/// <summary>
		/// A stored password: decrypted as DornenoDecrypt does when it is such a cipher text (base64
		/// of at least IV and one block, and a key is set); otherwise it was stored as plain text
		/// and is returned as it is.
		/// </summary>
		public static string DornenoDecrypt2(string sValue)
		{
			if (string.IsNullOrEmpty(sValue))
				return string.Empty;
			try
			{
				byte[] b = Convert.FromBase64String(sValue);
				if (b.Length >= 32 && b.Length % 16 == 0)
					return DornenoDecrypt(sValue);
			}
			catch (Exception)
			{
			}
			return sValue;
		}

		/// <summary>
		/// Adds a text to a list of texts with a separator, unless the list holds it already.
		/// </summary>
		public static void AddStringToList(ref string sList, string sText, string sSeparator)
		{
			if (string.IsNullOrEmpty(sText))
				return;
			sList = sList ?? "";
			foreach (string s in sList.Split(new string[] { sSeparator }, StringSplitOptions.None))
				if (string.Compare(s, sText, true) == 0)
					return;
			sList = (sList.Length == 0) ? sText : sList + sSeparator + sText;
		}

		/// <summary>
		/// A path in the folder for the file name that no file has yet: name.ext, name(1).ext, ...
		/// With bOverwrite the name itself.
		/// </summary>
		/// <param name="oReserved">not used</param>
		public static string CorrectTargetFile(string sFolder, string sFileName, bool bOverwrite, object oReserved)
		{
			string sPath = AssemblePath(sFolder, sFileName);
			if (bOverwrite)
				return sPath;
			string sBase = Path.GetFileNameWithoutExtension(sFileName);
			string sExt = Path.GetExtension(sFileName);
			for (int i = 1; File.Exists(sPath); i++)
				sPath = AssemblePath(sFolder, sBase + "(" + i + ")" + sExt);
			return sPath;
		}

		public static string HtmlEncode(string sText)
		{
			return WebUtility.HtmlEncode(sText ?? "");
		}

		/// <summary>
		/// The markup kept, every character outside printable ASCII (except tab, CR, LF) written as
		/// a numeric character reference.
		/// </summary>
		public static string HtmlEntityEncode(string sText)
		{
			StringBuilder sb = new StringBuilder();
			foreach (char c in sText ?? "")
			{
				if ((c < 32 && c != '\t' && c != '\r' && c != '\n') || c > 126)
					sb.Append("&#" + (int)c + ";");
				else
					sb.Append(c);
			}
			return sb.ToString();
		}

		/// <summary>
		/// Plain text of HTML: scripts, styles and the head dropped, block ends and &lt;br&gt; as
		/// line breaks, tags removed, entities decoded. With bKeepLinks a link's address follows its
		/// text in brackets.
		/// </summary>
		public static string HTMLToText(string sHtml, bool bKeepLinks)
		{
			string s = sHtml ?? "";
			s = Regex.Replace(s, @"<(script|style|head)[^>]*>.*?</\1\s*>", "", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			if (bKeepLinks)
				s = Regex.Replace(s, "<a\\s[^>]*href\\s*=\\s*[\"']([^\"']*)[\"'][^>]*>(.*?)</a\\s*>", "$2 [$1]", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			s = Regex.Replace(s, @"[\r\n]+", " ");
			s = Regex.Replace(s, @"<br\s*/?>", "\r\n", RegexOptions.IgnoreCase);
			s = Regex.Replace(s, @"</(p|div|tr|li|h[1-6]|table)\s*>", "\r\n", RegexOptions.IgnoreCase);
			s = Regex.Replace(s, @"<[^>]+>", "");
			s = WebUtility.HtmlDecode(s).Replace('\u00A0', ' ');
			s = Regex.Replace(s, @"[ \t]+", " ");
			s = Regex.Replace(s, @" *\r\n *", "\r\n");
			return s.Trim();
		}

		/// <summary>
		/// Addresses (http://, https://, www.) in encoded text made into links.
		/// </summary>
		public static string FixTextLinks(string sText)
		{
			return Regex.Replace(sText ?? "", @"(?<![""'>=])\b((https?://|www\.)[^\s<&]+)", m =>
			{
				string sUrl = m.Groups[1].Value;
				string sHref = sUrl.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? "http://" + sUrl : sUrl;
				return "<a href=\"" + sHref + "\">" + sUrl + "</a>";
			}, RegexOptions.IgnoreCase);
		}

		/// <summary>
		/// The style attribute that the editor puts on a memo in its default font.
		/// </summary>
		public static string DefaultMemoFontStyle(string sFontFamily, int iFontSize)
		{
			return " style=\"font-family: " + sFontFamily + "; font-size: " + iFontSize + "pt;\"";
		}

		/// <summary>
		/// The encoding of a text file by its byte order mark; Windows-1252 without one.
		/// </summary>
		public static Encoding GetFileEncoding(string sPath)
		{
			byte[] b = new byte[4];
			int n;
			using (FileStream fs = new FileStream(sPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				n = fs.Read(b, 0, 4);
			if (n >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF)
				return new UTF8Encoding(true);
			if (n >= 2 && b[0] == 0xFF && b[1] == 0xFE)
				return Encoding.Unicode;
			if (n >= 2 && b[0] == 0xFE && b[1] == 0xFF)
				return Encoding.BigEndianUnicode;
			return Encoding.GetEncoding(1252);
		}

		/// <summary>
		/// A reader of the text file in its encoding (GetFileEncoding).
		/// </summary>
		public static StreamReader OpenStreamReaderWithEncoding(string sPath)
		{
			return new StreamReader(new FileStream(sPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), GetFileEncoding(sPath), true);
		}

		/// <summary>
		/// A custom property of an Office (Open XML) file; "" when it has none or is not one.
		/// </summary>
		public static string GetCustomProperty(string sFile, string sName)
		{
			string sValue;
			return GetCustomProperties(sFile).TryGetValue(sName ?? "", out sValue) ? sValue : string.Empty;
		}

		/// <summary>
		/// The custom properties of an Office (Open XML) file: name and text value.
		/// </summary>
		public static Dictionary<string, string> GetCustomProperties(string sFile)
		{
			Dictionary<string, string> dic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			try
			{
				using (ZipArchive zip = ZipFile.OpenRead(sFile))
				{
					ZipArchiveEntry entry = zip.GetEntry(CUSTOM_PROPERTIES_PART);
					if (entry == null)
						return dic;
					XmlDocument xd = new XmlDocument();
					using (Stream s = entry.Open())
						xd.Load(s);
					foreach (XmlElement xe in xd.DocumentElement.ChildNodes.OfType<XmlElement>())
						dic[xe.GetAttribute("name")] = xe.InnerText;
				}
			}
			catch (Exception)
			{
			}
			return dic;
		}

		/// <summary>
		/// Sets a custom (text) property of an Office (Open XML) file; false when it is not one.
		/// </summary>
		public static bool SetCustomProperty(string sFile, string sName, string sValue)
		{
			try
			{
				using (ZipArchive zip = ZipFile.Open(sFile, ZipArchiveMode.Update))
				{
					XmlDocument xd = new XmlDocument();
					ZipArchiveEntry entry = zip.GetEntry(CUSTOM_PROPERTIES_PART);
					if (entry != null)
					{
						using (Stream s = entry.Open())
							xd.Load(s);
						entry.Delete();
					}
					else
						xd.LoadXml("<Properties xmlns=\"" + NS_CUSTOM + "\" xmlns:vt=\"" + NS_VT + "\"/>");
					XmlElement xeProp = null;
					int iMaxPid = 1;
					foreach (XmlElement xe in xd.DocumentElement.ChildNodes.OfType<XmlElement>())
					{
						int iPid;
						if (int.TryParse(xe.GetAttribute("pid"), out iPid))
							iMaxPid = Math.Max(iMaxPid, iPid);
						if (string.Compare(xe.GetAttribute("name"), sName, true) == 0)
							xeProp = xe;
					}
					if (xeProp == null)
					{
						xeProp = xd.CreateElement("property", NS_CUSTOM);
						xeProp.SetAttribute("fmtid", "{D5CDD505-2E9C-101B-9397-08002B2CF9AE}");
						xeProp.SetAttribute("pid", (iMaxPid + 1).ToString());
						xeProp.SetAttribute("name", sName);
						xd.DocumentElement.AppendChild(xeProp);
					}
					xeProp.RemoveAll();
					xeProp.SetAttribute("name", sName);
					XmlElement xeValue = xd.CreateElement("vt", "lpwstr", NS_VT);
					xeValue.InnerText = sValue ?? "";
					xeProp.AppendChild(xeValue);
					using (Stream s = zip.CreateEntry(CUSTOM_PROPERTIES_PART).Open())
						xd.Save(s);
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}

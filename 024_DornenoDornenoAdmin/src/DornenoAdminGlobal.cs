using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Xml;

namespace Dorneno.DornenoAdmin
{
	public static class DornenoAdminGlobal
	{
		/// <summary>
		/// Name of the embedded app menu in the DornenoAdmin assembly.
		/// </summary>
		public const string APPMENU_RESOURCE = "Dorneno.DornenoAdmin.AppMenu.xml";

		/// <summary>
		/// A licence check: no licence key can be made for this code base (DESIGN), so it refuses.
		/// </summary>
		public static bool HaveLicense(string sAdminNodeKey)
		{
			Trace.WriteLine("No licence for admin node " + sAdminNodeKey + ": no valid licence key.", "WARNING");
			return false;
		}

		/// <summary>
		/// The app menu (treenode elements with value, navigateurl and rightscheckkey) embedded in
		/// the assembly; null when the assembly is null or has none.
		/// </summary>
		public static XmlDocument GetAppMenuXmlDocumentObject(Assembly asm)
		{
			if (asm == null)
				return null;
			using (Stream stream = asm.GetManifestResourceStream(APPMENU_RESOURCE))
			{
				if (stream == null)
					return null;
				XmlDocument xd = new XmlDocument();
				xd.Load(stream);
				return xd;
			}
		}

		/// <summary>
		/// The path of a menu node: sRootPath followed by the values of the node and its ancestor
		/// treenodes from the top down, each closed by '|'. The parent of a node under
		/// _USERSROOT gives "|ADMINROOTNODE|_USERSROOT|"; the menu's root element gives sRootPath.
		/// </summary>
		public static string GetPathFromAppMenu(XmlNode xnNode, string sRootPath)
		{
			List<string> lstValues = new List<string>();
			for (XmlNode xn = xnNode; xn is XmlElement; xn = xn.ParentNode)
			{
				XmlAttribute attr = xn.Attributes["value"];
				if (xn.Name == "treenode" && attr != null)
					lstValues.Insert(0, attr.Value);
			}
			string sPath = sRootPath ?? string.Empty;
			foreach (string sValue in lstValues)
				sPath += sValue + "|";
			return sPath;
		}
	}
}

using System.Xml;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoDoc.Ztc
{
	public static partial class ZtcCommon
	{
		/// <summary>
		/// The case-type XML for a workflow step: the step's own XML data when it holds a case type
		/// (/xmldata/CaseType), else the case-type XML of the case it runs on.
		/// </summary>
		public static string GetCaseTypeXmlFromWorkflowLinkInstance(IGaltaNiaWFLinkInstance linkInstance)
		{
			if (linkInstance == null)
				return string.Empty;
			string sXml = linkInstance.XmlData;
			if (sXml.Length > 0)
			{
				try
				{
					XmlDocument xd = new XmlDocument();
					xd.LoadXml(sXml);
					if (xd.SelectSingleNode("/xmldata/CaseType") != null)
						return sXml;
				}
				catch (XmlException)
				{
				}
			}
			return GetCaseTypeXmlFromFolder(linkInstance.MainItem as IGaltaNiaFolder);
		}
	}
}

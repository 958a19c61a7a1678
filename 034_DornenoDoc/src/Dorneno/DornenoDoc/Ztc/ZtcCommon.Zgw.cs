using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Xml.Serialization;
using Dorneno.DornenoApp;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoDoc.Ztc
{
	/// <summary>
	/// The case types of the catalogue (ZTC): their XML is kept in the global memo under
	/// "ZTC_" + the case-type version id; a case's book is mapped to its case-type version by
	/// table "casetype" of App.Item.GetMappingDataSet() (casetype_id = book key, ztcid).
	/// </summary>
	public static partial class ZtcCommon
	{
		private const string MEMO_PREFIX = "ZTC_";
		private static readonly XmlSerializer s_Serializer = new XmlSerializer(typeof(ZtcInfo));

		/// <summary>
		/// True, with the XML, when the global memo holds the XML of the id.
		/// </summary>
		public static bool GetZtcXmlFromGlobalMemo(App app, Guid id, out string sXml)
		{
			sXml = app.Config.GetGlobalMemo(MEMO_PREFIX + id.ToString("D"), false);
			return sXml.Length > 0;
		}

		public static void InsertZtcXmlIntoGlobalMemo(App app, Guid id, string sXml)
		{
			app.Config.SetGlobalMemo(MEMO_PREFIX + id.ToString("D"), sXml, false);
		}

		/// <summary>
		/// The case-type XML of the case's book; "" when the book has no case type or its XML is
		/// not in the global memo.
		/// </summary>
		public static string GetCaseTypeXmlFromFolder(IGaltaNiaFolder folder)
		{
			if (folder?.Application == null)
				return string.Empty;
			App app = folder.Application;
			DataTable dt = app.Item.GetMappingDataSet().Tables["casetype"];
			if (dt == null || !dt.Columns.Contains("casetype_id") || !dt.Columns.Contains("ztcid"))
				return string.Empty;
			string sBook = folder.ContainerItemKey;
			foreach (DataRow dr in dt.Rows)
			{
				Guid id;
				string sXml;
				if (string.Compare(DornenoGlobal.ConvertNullAndTrim(dr["casetype_id"]), sBook, true) == 0
					&& Guid.TryParse(DornenoGlobal.ConvertNullAndTrim(dr["ztcid"]), out id) && GetZtcXmlFromGlobalMemo(app, id, out sXml))
					return sXml;
			}
			return string.Empty;
		}

		/// <summary>
		/// The case type of the case (ZtcInfo read from its XML); null when it has none.
		/// </summary>
		public static ZtcInfo GetZtcCaseTypeInfo(this IGaltaNiaFolder folder)
		{
			string sXml = GetCaseTypeXmlFromFolder(folder);
			if (sXml.Length == 0)
				return null;
			try
			{
				return (ZtcInfo)s_Serializer.Deserialize(new StringReader(sXml));
			}
			catch (InvalidOperationException ex)
			{
				Trace.WriteLine("ZTC case type of " + folder.ItemKey + ": " + (ex.InnerException ?? ex).Message, "ERROR");
				return null;
			}
		}
	}

	/// <summary>
	/// A case type of the catalogue, in the form the ZTC service gives it and 011 stores it:
	/// &lt;xmldata&gt;&lt;CaseType VersionId="…"&gt;&lt;Statusses&gt;&lt;Status Description="…" Id="…"/&gt;…
	/// </summary>
	[XmlRoot("xmldata")]
	public class ZtcInfo
	{
		[XmlElement("CaseType")]
		public ZtcCaseType CaseType { get; set; }
	}

	public class ZtcCaseType
	{
		[XmlAttribute]
		public string VersionId { get; set; }

		[XmlElement("Statusses")]
		public ZtcCaseTypeStatusses CaseTypeStatusses { get; set; }
	}

	/// <summary>
	/// The statuses of a case type in their order (the last is the final one).
	/// </summary>
	public class ZtcCaseTypeStatusses
	{
		[XmlElement("Status")]
		public ZtcCaseTypeStatus[] Statusses { get; set; }
	}

	public class ZtcCaseTypeStatus
	{
		[XmlAttribute]
		public string Description { get; set; }

		[XmlAttribute("Id")]
		public string StatusId { get; set; }
	}

	/// <summary>
	/// A property (eigenschap) of a case type: the id of its version, of the property, its name.
	/// </summary>
	public class CaseTypeProperty
	{
		public string VersionId { get; set; }
		public string PropertyId { get; set; }
		public string Name { get; set; }
	}
}

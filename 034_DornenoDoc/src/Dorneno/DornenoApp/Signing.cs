using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNia;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// What the signing service told about an item, kept in the table SIGNINGINFO (one row per
	/// item and kind, the latest wins), and the texts and fields that signing sets.
	/// </summary>
	public static partial class Signing
	{
		/// <summary>
		/// Kind of signing information stored for an item.
		/// </summary>
		public enum InfoType
		{
			Errors,
			Document,
			Transaction
		}

		/// <summary>
		/// The details of the audit record about a signing: the action, when, and who signed
		/// ("Name &lt;e-mail&gt;" of each signature, by its properties Name and EmailAddress).
		/// </summary>
		public static string SignatureAuditMemo(string sAction, IEnumerable<object> signatures, DateTime dtSigned)
		{
			List<string> lst = new List<string>();
			if (signatures != null)
				foreach (object o in signatures)
					if (o != null)
						lst.Add((Property(o, "Name") + " <" + Property(o, "EmailAddress") + ">").Trim());
			return sAction + " " + dtSigned.ToString("yyyy-MM-dd HH:mm:ss") + (lst.Count > 0 ? " by " + string.Join(", ", lst) : "");
		}

		private static string Property(object o, string sName)
		{
			System.Reflection.PropertyInfo pi = o.GetType().GetProperty(sName);
			return (pi == null) ? string.Empty : DornenoGlobal.ConvertNullAndTrim(pi.GetValue(o, null));
		}

		/// <summary>
		/// Stores the information (errors as a list of texts, the service's document or
		/// transaction) for the item as JSON, with who stored it.
		/// </summary>
		/// <param name="sUserName">who stored it; the App's user when null</param>
		public static bool SetSigningInfo(IGaltaNia di, InfoType type, object oInfo, string sUserName)
		{
			if (di == null || di.Application == null)
				return false;
			try
			{
				App app = di.Application;
				return app.DataConn.SqlParamExec("REPLACE INTO SIGNINGINFO (ITEM_KEY, INFO_TYPE, INFO_DATA, INFO_USER, INFO_DATE) VALUES (@p0, @p1, @p2, @p3, @p4)",
					di.ItemKey, type.ToString(), ToJson(oInfo), sUserName ?? app.User.UserName, DateTime.Now) > 0;
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Signing info of " + di.ItemKey + " not stored: " + ex.Message, "ERROR");
				return false;
			}
		}

		private static string ToJson(object o)
		{
			if (o == null)
				return null;
			using (MemoryStream ms = new MemoryStream())
			{
				new DataContractJsonSerializer(o.GetType()).WriteObject(ms, o);
				return Encoding.UTF8.GetString(ms.ToArray());
			}
		}

		/// <summary>
		/// Sets the completion field (Config.SigningServiceCompletionField) of the document once
		/// its signing is complete: on the transaction's item when that is a document, else on
		/// the document the signed file belongs to. PROCESSED gets the yes of the user's language
		/// (Y for EN, else J), other fields 1; without bCompleted the field is emptied. Only a
		/// change is written.
		/// </summary>
		public static bool UpdateCompletionField(IGaltaNiaBlob dibSigned, bool bCompleted, IGaltaNia diTransactionItem)
		{
			if (dibSigned == null || dibSigned.Application == null)
				return false;
			App app = dibSigned.Application;
			string sField = app.Config.SigningServiceCompletionField;
			if (sField == null)
				return false;
			try
			{
				IGaltaNiaDocument doc = diTransactionItem as IGaltaNiaDocument
					?? Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(dibSigned.ParentItem, app, "DOCUMENT") as IGaltaNiaDocument;
				if (doc == null || !doc.Exists)
					return false;
				string sValue = !bCompleted ? string.Empty
					: (sField == "PROCESSED") ? ((string.Compare(app.User.Language, "EN", true) == 0) ? "Y" : "J") : "1";
				if (string.Compare(sValue, DornenoGlobal.ConvertNullAndTrim(doc.ItemDataRow[sField]), true) == 0)
					return true;
				doc.ItemDataRow[sField] = sValue;
				return doc.Commit();
			}
			catch (Exception ex)
			{
				Trace.WriteLine("Completion field " + sField + " not set for " + dibSigned.ItemKey + ": " + ex.Message, "ERROR");
				return false;
			}
		}
	}

	/// <summary>
	/// The requester's data that the product sends with a signing request (the transaction's
	/// AdditionalData, JSON).
	/// </summary>
	public partial class SigningRequestAdditionalData
	{
		/// <summary>
		/// The user item of who asked for the signatures.
		/// </summary>
		public string UserItemKey { get; set; }
	}

	/// <summary>
	/// What the edit form does with a workflow activity, for callers without a screen.
	/// </summary>
	public static partial class EditFormService
	{
		/// <summary>
		/// Handles (completes) the activity as the App's user: no longer waiting for signing
		/// (BOL1 0), handled on DATE1 by TEXT1. False when the item is not there or not written.
		/// </summary>
		public static bool HandleActivity(IGaltaNiaWFLinkInstance wfli)
		{
			if (wfli == null || wfli.ItemDataRow == null)
				return false;
			wfli.ItemDataRow["BOL1"] = "0";
			wfli.ItemDataRow["DATE1"] = DateTime.Now;
			wfli.ItemDataRow["TEXT1"] = wfli.Application.User.UserName;
			return wfli.Commit();
		}
	}
}

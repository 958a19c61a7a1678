using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using Dorneno.DornenoApp;

namespace Dorneno.DornenoDoc
{
	/// <summary>
	/// Helpers of the item model.
	/// </summary>
	public static partial class DornenoGlobal
	{
		/// <summary>
		/// How GetFilterQueryFromKeyBatch treats the keys it is given.
		/// </summary>
		public enum FilterQueryOperator
		{
			/// <summary>the keys are SQL literals already and are not checked</summary>
			NoCheck
		}

		/// <summary>
		/// A WHERE condition that matches a field against the keys, in batches of at most
		/// iBatchSize keys: (F IN (k1,k2) OR F IN (k3)). "1 = 0" when there is no key.
		/// </summary>
		/// <param name="sTableAlias">alias put before the field ("" for none)</param>
		public static string GetFilterQueryFromKeyBatch(StringCollection keys, int iBatchSize, string sField, FilterQueryOperator op, string sTableAlias)
		{
			if (keys == null || keys.Count == 0)
				return "1 = 0";
			if (iBatchSize <= 0)
				iBatchSize = int.MaxValue;
			string sColumn = string.IsNullOrEmpty(sTableAlias) ? sField : sTableAlias + "." + sField;
			List<string> lstParts = new List<string>();
			List<string> lstBatch = new List<string>();
			foreach (string sKey in keys)
			{
				lstBatch.Add(sKey);
				if (lstBatch.Count >= iBatchSize)
				{
					lstParts.Add(sColumn + " IN (" + string.Join(",", lstBatch) + ")");
					lstBatch.Clear();
				}
			}
			if (lstBatch.Count > 0)
				lstParts.Add(sColumn + " IN (" + string.Join(",", lstBatch) + ")");
			return "(" + string.Join(" OR ", lstParts) + ")";
		}

		/// <summary>
		/// Asks the PDF converter to make a PDF of an item's file; "" when the request was
		/// accepted, else why it was not. The converter is 025 EvvaLio, reached over remoting
		/// (DornenoGlobal.EvvaLio.cs).
		/// </summary>
		public static string SendCallToConvertToPdf(App app, string sItemKey, string sTargetPath, string sUserName, bool bWait, bool bMerge, bool bHighPriority)
		{
			return SendCallToPdfConvertor(app, sItemKey, sTargetPath, sUserName, bWait, bMerge, bHighPriority);
		}

		/// <summary>
		/// Copies a stream from its current position to its end into another.
		/// </summary>
		/// <param name="bCloseSource">close the source afterwards</param>
		/// <param name="bCloseTarget">close the target afterwards</param>
		public static void CopyStream(Stream source, Stream target, bool bCloseSource, bool bCloseTarget)
		{
			try
			{
				source.CopyTo(target);
				target.Flush();
			}
			finally
			{
				if (bCloseSource)
					source.Dispose();
				if (bCloseTarget)
					target.Dispose();
			}
		}
	}
}

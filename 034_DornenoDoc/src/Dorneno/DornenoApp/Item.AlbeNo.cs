using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Dorneno.DornenoDoc;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// Books and rights. A book is a CONTAINER item; it sits under a menu root (IT_PARENT_KEY
	/// FOLDER, DOCUMENT, ADDRESS, TABLEMENU, ...) or under another book, holds items of the type
	/// ITEMTYPE_KEY2 and is named by TEXT1. Rights are the letters C (change), A (add),
	/// D (delete) and R (read) of the table ITEMRIGHT: the rows of the item for the user or for
	/// everyone ('*'); an item without rows has the rights of the nearest item above it
	/// (IT_PARENT_KEY) that has rows, and all rights when none has.
	/// </summary>
	public partial class Item
	{
		/// <summary>
		/// Shape of GetBooksAsXML: RealTree nests sub-books in their book, GoogleTree lists all
		/// books flat, each with its Parent and Level.
		/// </summary>
		public enum BooksXmlStyle
		{
			GoogleTree,
			RealTree
		}

		private const string ALL_RIGHTS = "CADR";
		private bool m_bShowHierarchicalSubBooks = false;
		private DataTable m_dtContainers = null;

		/// <summary>
		/// GetBooksAsXML lists all levels of sub-books, also when it is asked for one level.
		/// </summary>
		public bool ShowHierarchicalSubBooks
		{
			get { return m_bShowHierarchicalSubBooks; }
			set { m_bShowHierarchicalSubBooks = value; }
		}

		/// <summary>
		/// Reads all books once for the book lists that follow (they read them again themselves
		/// when this was never called) and returns the keys of the books that have sub-books.
		/// </summary>
		/// <param name="bRefresh">read them again when they were read before</param>
		public string[] GetAllContainersWithChildContainers(bool bRefresh)
		{
			if (bRefresh || m_dtContainers == null)
				m_dtContainers = LoadContainers();
			HashSet<string> hsKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (DataRow dr in m_dtContainers.Rows)
				hsKeys.Add(DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]));
			List<string> lstParents = new List<string>();
			foreach (DataRow dr in m_dtContainers.Rows)
			{
				string sParent = DornenoGlobal.ConvertNullAndTrim(dr["IT_PARENT_KEY"]);
				if (hsKeys.Contains(sParent) && !lstParents.Contains(sParent))
					lstParents.Add(sParent);
			}
			return lstParents.ToArray();
		}

		/// <summary>
		/// The second type of the item (ITEMTYPE_KEY2; for a book the type of what it holds);
		/// "" when there is no such item or it is deleted.
		/// </summary>
		public string GetItemType2(string sItemKey)
		{
			if (string.IsNullOrEmpty(sItemKey))
				return string.Empty;
			DataTable dt = m_App.DataConn.SqlParamQuery("SELECT ITEMTYPE_KEY2 FROM ITEM WHERE ITEM_KEY = @p0 AND ITEM_DELETED IS NULL", sItemKey);
			return (dt.Rows.Count > 0) ? DornenoGlobal.ConvertNullAndTrim(dt.Rows[0][0]) : string.Empty;
		}

		/// <summary>
		/// The rights letters (CADR) of the user on the item, remembered in App.Cache.Rights.
		/// </summary>
		internal string GetItemRights(string sUser, string sItemKey)
		{
			sUser = sUser ?? string.Empty;
			string sRights;
			if (m_App.Cache.Rights.TryGet(sUser, sItemKey, out sRights))
				return sRights;
			sRights = ALL_RIGHTS;
			string sKey = sItemKey;
			for (int i = 0; i < 100 && !string.IsNullOrEmpty(sKey); i++)
			{
				DataTable dt = m_App.DataConn.SqlParamQuery("SELECT USER_KEY, RIGHTS FROM ITEMRIGHT WHERE ITEM_KEY = @p0", sKey);
				if (dt.Rows.Count > 0)
				{
					StringBuilder sb = new StringBuilder();
					foreach (DataRow dr in dt.Rows)
					{
						string sRowUser = DornenoGlobal.ConvertNullAndTrim(dr["USER_KEY"]);
						if (sRowUser == "*" || string.Compare(sRowUser, sUser, true) == 0)
							sb.Append(DornenoGlobal.ConvertNullAndTrim(dr["RIGHTS"]).ToUpperInvariant());
					}
					sRights = string.Empty;
					foreach (char c in ALL_RIGHTS)
						if (sb.ToString().IndexOf(c) >= 0)
							sRights += c;
					break;
				}
				sKey = GetItemParent(sKey);
			}
			m_App.Cache.Rights.Set(sUser, sItemKey, sRights);
			return sRights;
		}

		public void GetBooksAsText(string sParentKey, string sUser, string sReturn, bool bWithSubBookLevel, ref StringBuilder sb)
		{
			GetBooksAsText(sParentKey, sUser, sReturn, bWithSubBookLevel, ref sb, string.Empty);
		}

		/// <summary>
		/// Appends the books under the parent that the user has the rights sReturn on, one line
		/// each: level|key|type|name|rights, ended by "\r\n", a book followed by its sub-books
		/// (level 0 directly under the parent).
		/// </summary>
		/// <param name="sReturn">rights letters the user needs on a book ("" means R)</param>
		/// <param name="bWithSubBookLevel">only levels 0 and 1 (a menu that shows which books open), else all levels</param>
		/// <param name="sHier">the language/hierarchy token of the cache key; books have one name, so the text does not depend on it</param>
		public void GetBooksAsText(string sParentKey, string sUser, string sReturn, bool bWithSubBookLevel, ref StringBuilder sb, string sHier)
		{
			if (sb == null)
				sb = new StringBuilder();
			foreach (Book book in CollectBooks(sParentKey, sUser, sReturn, bWithSubBookLevel ? 1 : int.MaxValue, false))
				sb.Append(book.Level + "|" + book.Key + "|" + TextField(book.Type) + "|" + TextField(book.Name) + "|" + book.Rights + "\r\n");
		}

		public void GetBooksAsXML(string sParentKey, string sUser, string sReturn, ref StringBuilder sb)
		{
			GetBooksAsXML(sParentKey, sUser, sReturn, ref sb, string.Empty, new GetBookAsXMLParameters() { XmlOutPutStyle = BooksXmlStyle.RealTree, GetRights = true });
		}

		/// <summary>
		/// Appends the books under the parent that the user has the rights sReturn on as
		/// &lt;Books Parent=".." [Option=".."]&gt; with &lt;Book Key Type Name [Rights]&gt;
		/// elements in the style of the parameters. Appends nothing when there is no such book.
		/// </summary>
		/// <param name="sOption">option of the menu that asked, kept as attribute Option</param>
		public void GetBooksAsXML(string sParentKey, string sUser, string sReturn, ref StringBuilder sb, string sOption, GetBookAsXMLParameters parms)
		{
			if (sb == null)
				sb = new StringBuilder();
			parms = parms ?? new GetBookAsXMLParameters();
			int iMaxLevel = (parms.OneLevel && !m_bShowHierarchicalSubBooks) ? 0 : int.MaxValue;
			List<Book> lstBooks = CollectBooks(sParentKey, sUser, sReturn, iMaxLevel, parms.OnlyExclusiveDocumentFolderBooks);
			if (lstBooks.Count == 0)
				return;
			bool bReal = parms.XmlOutPutStyle == BooksXmlStyle.RealTree;
			int iShift = 0;
			if (parms.GetMainBookAsRootBook)
			{
				DataTable dtMain = m_App.DataConn.SqlParamQuery("SELECT ITEM_KEY, IT_PARENT_KEY, ITEMTYPE_KEY2, TEXT1 FROM ITEM WHERE ITEM_KEY = @p0 AND ITEM_DELETED IS NULL", sParentKey ?? "");
				if (dtMain.Rows.Count > 0)
				{
					lstBooks.Insert(0, new Book(-1, dtMain.Rows[0], GetItemRights(sUser, sParentKey)));
					iShift = 1;
				}
			}

			sb.Append("<Books Parent=\"" + DornenoGlobal.XmlEncode(sParentKey) + "\"");
			if (!string.IsNullOrEmpty(sOption))
				sb.Append(" Option=\"" + DornenoGlobal.XmlEncode(sOption) + "\"");
			sb.Append(">");
			for (int i = 0; i < lstBooks.Count; i++)
			{
				Book book = lstBooks[i];
				int iLevel = book.Level + iShift;
				sb.Append("<Book Key=\"" + DornenoGlobal.XmlEncode(book.Key) + "\" Type=\"" + DornenoGlobal.XmlEncode(book.Type) + "\" Name=\"" + DornenoGlobal.XmlEncode(book.Name) + "\"");
				if (parms.GetRights)
					sb.Append(" Rights=\"" + book.Rights + "\"");
				if (iShift == 1 && i == 0)
					sb.Append(" Root=\"1\"");
				if (!bReal)
				{
					sb.Append(" Parent=\"" + DornenoGlobal.XmlEncode(book.Parent) + "\" Level=\"" + iLevel + "\"/>");
					continue;
				}
				int iNextLevel = (i + 1 < lstBooks.Count) ? lstBooks[i + 1].Level + iShift : 0;
				if (iNextLevel > iLevel)
					sb.Append(">");
				else
				{
					sb.Append("/>");
					for (int j = iLevel; j > iNextLevel; j--)
						sb.Append("</Book>");
				}
			}
			sb.Append("</Books>");
		}

		private static string TextField(string sText)
		{
			return sText.Replace("|", " ").Replace("\r", " ").Replace("\n", " ");
		}

		private DataTable LoadContainers()
		{
			return m_App.DataConn.SqlParamQuery("SELECT ITEM_KEY, IT_PARENT_KEY, ITEMTYPE_KEY2, TEXT1 FROM ITEM WHERE ITEMTYPE_KEY = 'CONTAINER' AND ITEM_DELETED IS NULL ORDER BY IT_SEQUENCE, TEXT1");
		}

		/// <summary>
		/// The books under the parent, depth first, down to iMaxLevel, that the user has all the
		/// rights letters of sReturn on (the books below a book without them are left out too).
		/// </summary>
		private List<Book> CollectBooks(string sParentKey, string sUser, string sReturn, int iMaxLevel, bool bOnlyDocumentFolderBooks)
		{
			Dictionary<string, List<DataRow>> dicChildren = new Dictionary<string, List<DataRow>>(StringComparer.OrdinalIgnoreCase);
			foreach (DataRow dr in (m_dtContainers ?? LoadContainers()).Rows)
			{
				string sParent = DornenoGlobal.ConvertNullAndTrim(dr["IT_PARENT_KEY"]);
				if (!dicChildren.ContainsKey(sParent))
					dicChildren[sParent] = new List<DataRow>();
				dicChildren[sParent].Add(dr);
			}
			string sNeeded = string.IsNullOrEmpty(sReturn) ? "R" : sReturn.ToUpperInvariant();
			List<Book> lstBooks = new List<Book>();
			AddBooks(lstBooks, dicChildren, sParentKey ?? string.Empty, 0, iMaxLevel, sUser, sNeeded, bOnlyDocumentFolderBooks, new HashSet<string>());
			return lstBooks;
		}

		private void AddBooks(List<Book> lstBooks, Dictionary<string, List<DataRow>> dicChildren, string sParentKey, int iLevel, int iMaxLevel, string sUser, string sNeeded, bool bOnlyDocumentFolderBooks, HashSet<string> hsSeen)
		{
			List<DataRow> lstRows;
			if (iLevel > iMaxLevel || !dicChildren.TryGetValue(sParentKey, out lstRows))
				return;
			foreach (DataRow dr in lstRows)
			{
				string sKey = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
				string sType = DornenoGlobal.ConvertNullAndTrim(dr["ITEMTYPE_KEY2"]).ToUpperInvariant();
				if (!hsSeen.Add(sKey))
					continue;
				if (bOnlyDocumentFolderBooks && sType != "DOCUMENT" && sType != "FOLDER")
					continue;
				string sRights = GetItemRights(sUser, sKey);
				bool bAllowed = true;
				foreach (char c in sNeeded)
					bAllowed &= sRights.IndexOf(c) >= 0;
				if (!bAllowed)
					continue;
				lstBooks.Add(new Book(iLevel, dr, sRights));
				AddBooks(lstBooks, dicChildren, sKey, iLevel + 1, iMaxLevel, sUser, sNeeded, bOnlyDocumentFolderBooks, hsSeen);
			}
		}

		private class Book
		{
			public readonly int Level;
			public readonly string Key, Parent, Type, Name, Rights;

			public Book(int iLevel, DataRow dr, string sRights)
			{
				Level = iLevel;
				Key = DornenoGlobal.ConvertNullAndTrim(dr["ITEM_KEY"]);
				Parent = DornenoGlobal.ConvertNullAndTrim(dr["IT_PARENT_KEY"]);
				Type = DornenoGlobal.ConvertNullAndTrim(dr["ITEMTYPE_KEY2"]);
				Name = DornenoGlobal.ConvertNullAndTrim(dr["TEXT1"]);
				Rights = sRights;
			}
		}
	}

	/// <summary>
	/// What Item.GetBooksAsXML lists and how.
	/// </summary>
	public class GetBookAsXMLParameters
	{
		public Item.BooksXmlStyle XmlOutPutStyle { get; set; } = Item.BooksXmlStyle.RealTree;

		/// <summary>
		/// Only the books directly under the parent (see Item.ShowHierarchicalSubBooks).
		/// </summary>
		public bool OneLevel { get; set; }

		/// <summary>
		/// Give each book its rights letters (attribute Rights).
		/// </summary>
		public bool GetRights { get; set; }

		/// <summary>
		/// The parent book itself is the first book (Root="1"), the others below it.
		/// </summary>
		public bool GetMainBookAsRootBook { get; set; }

		/// <summary>
		/// Only books that hold documents or folders (ITEMTYPE_KEY2 DOCUMENT or FOLDER).
		/// </summary>
		public bool OnlyExclusiveDocumentFolderBooks { get; set; }
	}
}

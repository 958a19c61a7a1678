using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNias;

namespace GalneZa
{
	/// <summary>
	/// Main window of the GalneZa word-list tool: the books (CONTAINER items) of the database; the
	/// selected book's word list (a WORDLIST item, its key in the book's column WORDLIST_KEY) is
	/// chosen in frmChkWordList.
	/// </summary>
	public class frmMain : Form
	{
		private const string ADD_NEW_TEXT = "<Add new word list>";

		private readonly App m_App;
		private readonly ArrayList m_alWordListItems = new ArrayList();
		private DataTable m_dtBooks = new DataTable();
		private readonly ListBox lbxBooks = new ListBox();
		private readonly Label lblWordList = new Label();
		private readonly Button btnWordList = new Button();

		public frmMain(App app)
		{
			m_App = app;
			this.Text = "GalneZa";
			this.ClientSize = new Size(360, 300);
			lbxBooks.SetBounds(12, 12, 336, 212);
			lbxBooks.SelectedIndexChanged += (s, e) => ShowSelectedBook();
			lblWordList.SetBounds(12, 232, 336, 20);
			btnWordList.SetBounds(248, 262, 100, 26);
			btnWordList.Text = "&Word list...";
			btnWordList.Click += (s, e) => OpenWordListDialog();
			this.Controls.AddRange(new Control[] { lbxBooks, lblWordList, btnWordList });
			LoadItems();
		}

		#region Members frmChkWordList calls

		/// <summary>
		/// Entry 0 is the "add new" text, then "name|key" for each word list, by name.
		/// </summary>
		public IList WordListItems
		{
			get { return m_alWordListItems; }
		}

		/// <summary>
		/// Word-list key of the selected book as this window holds it; "" when no book is selected.
		/// </summary>
		public string SelectedBookWordListKey
		{
			get { return (SelectedBook != null) ? DornenoGlobal.ConvertNullAndTrim(SelectedBook["WORDLIST_KEY"]) : string.Empty; }
			set
			{
				if (SelectedBook != null)
					SelectedBook["WORDLIST_KEY"] = value ?? string.Empty;
				ShowSelectedBook();
			}
		}

		public string SelectedBookName
		{
			get { return (SelectedBook != null) ? DornenoGlobal.ConvertNullAndTrim(SelectedBook["NAME"]) : string.Empty; }
		}

		/// <summary>
		/// Stores the word-list key on the selected book (ITEM.WORDLIST_KEY); false when no book is
		/// selected, the book is gone or the write failed.
		/// </summary>
		public bool SetWordListKey(string key)
		{
			if (SelectedBook == null)
				return false;
			OGaltaNiaContainer book = new OGaltaNiaContainer((string)SelectedBook["ITEM_KEY"], m_App);
			if (book.ItemDataRow == null)
				return false;
			book.ItemDataRow["WORDLIST_KEY"] = key ?? string.Empty;
			return book.Commit();
		}

		#endregion

		/// <summary>
		/// Opens the word-list dialog for the selected book (the button).
		/// </summary>
		public void OpenWordListDialog()
		{
			if (SelectedBook == null)
				return;
			using (frmChkWordList dlg = new frmChkWordList())
			{
				dlg.Parent = this;
				// the dialog ends with Hide(); Mono's modal loop goes on for a hidden form, a DialogResult ends it
				dlg.VisibleChanged += (s, e) => { if (!dlg.Visible) dlg.DialogResult = DialogResult.OK; };
				dlg.ShowDialog(this);
			}
			ShowSelectedBook();
		}

		private DataRow SelectedBook
		{
			get { return (lbxBooks.SelectedIndex >= 0 && lbxBooks.SelectedIndex < m_dtBooks.Rows.Count) ? m_dtBooks.Rows[lbxBooks.SelectedIndex] : null; }
		}

		private void LoadItems()
		{
			DataSet ds = new DataSet();
			m_App.DataConn.SqlQuery("SELECT ITEM_KEY, COALESCE(TITLE, ITEM_KEY) AS NAME FROM ITEM WHERE ITEMTYPE_KEY = 'WORDLIST' AND ITEM_DELETED IS NULL ORDER BY TITLE IS NULL, TITLE", ds, "WORDLISTS");
			m_App.DataConn.SqlQuery("SELECT ITEM_KEY, COALESCE(TITLE, ITEM_KEY) AS NAME, WORDLIST_KEY FROM ITEM WHERE ITEMTYPE_KEY = 'CONTAINER' AND ITEM_DELETED IS NULL ORDER BY TITLE IS NULL, TITLE, ITEM_CREATED DESC", ds, "BOOKS");
			m_alWordListItems.Clear();
			m_alWordListItems.Add(ADD_NEW_TEXT);
			foreach (DataRow dr in ds.Tables["WORDLISTS"].Rows)
				m_alWordListItems.Add(dr["NAME"] + "|" + dr["ITEM_KEY"]);
			m_dtBooks = ds.Tables["BOOKS"];
			lbxBooks.Items.Clear();
			foreach (DataRow dr in m_dtBooks.Rows)
				lbxBooks.Items.Add(dr["NAME"]);
			ShowSelectedBook();
		}

		private void ShowSelectedBook()
		{
			string sKey = SelectedBookWordListKey;
			string sName = sKey;
			for (int i = 1; i < m_alWordListItems.Count; i++)
				if (((string)m_alWordListItems[i]).EndsWith("|" + sKey))
					sName = ((string)m_alWordListItems[i]).Split('|')[0];
			lblWordList.Text = (SelectedBook == null) ? "Select a book." : "Word list: " + ((sKey.Length > 0) ? sName : "(none)");
			btnWordList.Enabled = SelectedBook != null;
		}
	}
}

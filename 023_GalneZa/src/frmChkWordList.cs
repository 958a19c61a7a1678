using System;
using System.Windows.Forms;
using GalneZa.Resources;
using System.Diagnostics;

namespace GalneZa
{
	public partial class frmChkWordList : Form
	{
		#region Instance variables

		private frmMain m_objEditor;

		#endregion

		#region Public members

		/// <summary>
		/// Must be set before the form is first shown, because Load reads the word lists and the
		/// book's key through it.
		/// </summary>
		public frmMain Parent
		{
			set { this.m_objEditor = value; }
		}

		#endregion

		#region Constructors

		public frmChkWordList()
		{
			this.InitializeComponent();
		}

		#endregion

		#region Form Events

		private void frmChkWordList_Load(object sender, EventArgs e)
		{
			try
			{
				int iIndexKey = -1;

				lbxChkWordLists.Items.Clear();

				//1st item in the WordListItems contains the Add New text...
				for (int i = 1; i < this.m_objEditor.WordListItems.Count; i++)
				{
					// Entries are "name|key". An entry without '|' makes [1] throw, which is
					// traced and stops filling the list.
					string itemName = ((string)this.m_objEditor.WordListItems[i]).Split(new Char[] { '|' })[0];
					string itemKey = ((string)this.m_objEditor.WordListItems[i]).Split(new Char[] { '|' })[1];

					this.lbxChkWordLists.Items.Add(itemName);

					if (!String.IsNullOrEmpty(this.m_objEditor.SelectedBookWordListKey))
					{
						if (this.m_objEditor.SelectedBookWordListKey == itemKey)
						{
							// The loop starts at 1, so entry i becomes list item i - 1; for
							// example, entry 3 is list item 2.
							iIndexKey = i - 1;
						}
					}
				}

				if (iIndexKey >= 0)
				{
					lbxChkWordLists.SetItemChecked(iIndexKey, true); //Set the item checked
					lbxChkWordLists.SelectedIndex = iIndexKey; //Bring the CheckedListBox to item position happens by default
				}

				// Stays disabled until the user clicks the list, so the preloaded check is not
				// linked again.
				btnLink.Enabled = false;
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		/// <summary>
		/// MouseDown fires before CheckOnClick toggles the clicked item, so at most one item stays
		/// checked.
		/// </summary>
		private void lbxChkWordLists_MouseDown(object sender, MouseEventArgs e)
		{
			try
			{
				//Disable(Uncheck) all item if selectionChange happens.
				CheckedListBox.CheckedIndexCollection cIndexCollection = lbxChkWordLists.CheckedIndices;
				btnLink.Enabled = true;

				if (cIndexCollection.Count >= 1)
				{
					if (lbxChkWordLists.GetItemChecked(cIndexCollection[0]))
					{
						lbxChkWordLists.SetItemChecked(cIndexCollection[0], false);
						lbxChkWordLists.Update();
					}
				}
			}
			catch (Exception ex)
			{
				Trace.WriteLine(ex);
			}
		}

		private void btnLink_Click(object sender, EventArgs e)
		{
			if (lbxChkWordLists.CheckedIndices.Count == 0)
			{
				return;
			}

			//We need to move +1 to offset the add new string at index 0...
			int iIndexKey = lbxChkWordLists.CheckedIndices[0] + 1;
			string itemName = ((string)this.m_objEditor.WordListItems[iIndexKey]).Split(new Char[] { '|' })[0];
			string itemKey = ((string)this.m_objEditor.WordListItems[iIndexKey]).Split(new Char[] { '|' })[1];

			//If selected WordList is assigned to current book...
			if (this.m_objEditor.SetWordListKey(itemKey))
			{
				//Show that the checked word list is linked to the selected Book
				MessageBox.Show(Resources.GalneZa.WordListLink.Replace("%1", itemName).Replace("%2", this.m_objEditor.SelectedBookName), this.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
				// This is stored only after the link succeeds.
				this.m_objEditor.SelectedBookWordListKey = itemKey;
				this.Hide();
			}
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			this.Hide();
		}

		#endregion
	}
}

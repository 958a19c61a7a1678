namespace GalneZa
{
	partial class frmChkWordList
	{
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmChkWordList));
			this.lbxChkWordLists = new System.Windows.Forms.CheckedListBox();
			this.btnLink = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// lbxChkWordLists
			// 
			this.lbxChkWordLists.CheckOnClick = true;
			this.lbxChkWordLists.FormattingEnabled = true;
			resources.ApplyResources(this.lbxChkWordLists, "lbxChkWordLists");
			this.lbxChkWordLists.Name = "lbxChkWordLists";
			this.lbxChkWordLists.MouseDown += new System.Windows.Forms.MouseEventHandler(this.lbxChkWordLists_MouseDown);
			// 
			// btnLink
			// 
			resources.ApplyResources(this.btnLink, "btnLink");
			this.btnLink.Name = "btnLink";
			this.btnLink.UseVisualStyleBackColor = true;
			this.btnLink.Click += new System.EventHandler(this.btnLink_Click);
			// 
			// btnCancel
			// 
			resources.ApplyResources(this.btnCancel, "btnCancel");
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// frmChkWordList
			// 
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.btnLink);
			this.Controls.Add(this.lbxChkWordLists);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "frmChkWordList";
			this.Load += new System.EventHandler(this.frmChkWordList_Load);
			this.ResumeLayout(false);

		}

		#endregion

		private System.Windows.Forms.CheckedListBox lbxChkWordLists;
		private System.Windows.Forms.Button btnLink;
		private System.Windows.Forms.Button btnCancel;

	}
}

using System;
using System.Windows.Forms;
using Dorneno.DornenoApp;

namespace GalneZa
{
	internal static class Program
	{
		/// <summary>
		/// Opens the main window on the database of DornenoAdmin.ini (DORNENO_ADMIN_INI or the
		/// program's folder), section env=&lt;section&gt; of the command line.
		/// </summary>
		[STAThread]
		private static void Main(string[] args)
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			App app = new App(App.GetDornenoAdminIniPath(), App.GetSectionFromCommandLine(args));
			app.AppId = "GalneZa";
			if (!app.DataConn.ValidConnection())
			{
				MessageBox.Show(app.DataConn.DatabaseConnectionErrorMessage, "GalneZa", MessageBoxButtons.OK, MessageBoxIcon.Error);
				return;
			}
			Application.Run(new frmMain(app));
		}
	}
}

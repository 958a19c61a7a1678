using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNias;

namespace Dorneno.DeepZoom
{
	/// <summary>
	/// Deep-zoom tiles of the first page of a file, made when asked. Level L shows the page at
	/// 1/2^(max-L) of its size, where max = ceil(log2(longest side)); level 0 is 1x1 pixel. Each
	/// level is cut into tiles of TILESIZE x TILESIZE (the last row and column smaller), PNG,
	/// stored as &lt;tempPath&gt;/&lt;id&gt;_files/&lt;level&gt;/&lt;x&gt;_&lt;y&gt;.png and reused.
	/// </summary>
	public class DynamicDeepZoomHandler
	{
		public const int TILESIZE = 256;
		private readonly Dictionary<string, App> m_dicApps = new Dictionary<string, App>();

		/// <param name="sFile">the file; when empty the file of the item sItemKey</param>
		/// <returns>path of the tile's PNG</returns>
		/// <exception cref="ArgumentOutOfRangeException">no such level or tile</exception>
		public string GetDeepZoomTile(string sTempPath, string sUserName, string sItemKey, string sFile, int iTileLevel, int iTilePositionX, int iTilePositionY)
		{
			App app = GetApp(sUserName);
			if (string.IsNullOrEmpty(sFile))
			{
				OGaltaNiaBlob blob = string.IsNullOrEmpty(sItemKey) ? null : Dorneno.GaltaNia.GaltaNia.GetIGaltaNiaFromKey(sItemKey, app) as OGaltaNiaBlob;
				if (blob == null)
					throw new FileNotFoundException("No file item with key '" + sItemKey + "'");
				sFile = blob.FileName;
			}
			string sId = string.IsNullOrEmpty(sItemKey) ? Hash(Path.GetFullPath(sFile)) : sItemKey;
			string sDir = Path.Combine(string.IsNullOrEmpty(sTempPath) ? app.Config.TempPath : sTempPath, sId + "_files");
			string sTile = Path.Combine(sDir, iTileLevel.ToString(), iTilePositionX + "_" + iTilePositionY + ".png");
			if (File.Exists(sTile) && File.GetLastWriteTimeUtc(sTile) >= File.GetLastWriteTimeUtc(sFile))
				return sTile;

			string sPage = Path.Combine(sDir, "page.png");
			lock (this)
			{
				if (!File.Exists(sPage) || File.GetLastWriteTimeUtc(sPage) < File.GetLastWriteTimeUtc(sFile))
				{
					Directory.CreateDirectory(sDir);
					using (MemoryStream ms = app.Item.CreatePngThumbnailStream(sFile, Size.Empty, 1))
						File.WriteAllBytes(sPage, ms.ToArray());
				}
			}
			using (Image page = Image.FromStream(new MemoryStream(File.ReadAllBytes(sPage))))
			{
				int iMaxLevel = (int)Math.Ceiling(Math.Log(Math.Max(page.Width, page.Height), 2));
				if (iTileLevel < 0 || iTileLevel > iMaxLevel)
					throw new ArgumentOutOfRangeException("iTileLevel", iTileLevel, "levels 0.." + iMaxLevel);
				double dScale = Math.Pow(2, iTileLevel - iMaxLevel);
				int iLevelWidth = Math.Max(1, (int)Math.Ceiling(page.Width * dScale));
				int iLevelHeight = Math.Max(1, (int)Math.Ceiling(page.Height * dScale));
				Rectangle rcTile = new Rectangle(iTilePositionX * TILESIZE, iTilePositionY * TILESIZE, TILESIZE, TILESIZE);
				rcTile.Intersect(new Rectangle(0, 0, iLevelWidth, iLevelHeight));
				if (iTilePositionX < 0 || iTilePositionY < 0 || rcTile.Width <= 0 || rcTile.Height <= 0)
					throw new ArgumentOutOfRangeException("iTilePosition", iTilePositionX + "," + iTilePositionY,
						"level " + iTileLevel + " is " + iLevelWidth + "x" + iLevelHeight + " pixels");
				using (Bitmap bm = new Bitmap(rcTile.Width, rcTile.Height, PixelFormat.Format32bppArgb))
				{
					using (Graphics g = Graphics.FromImage(bm))
					{
						g.InterpolationMode = app.Config.FileviewerInterpolationMode;
						// the level image, shifted so that the tile's corner is at 0,0
						g.DrawImage(page, new Rectangle(-rcTile.X, -rcTile.Y, iLevelWidth, iLevelHeight));
					}
					Directory.CreateDirectory(Path.GetDirectoryName(sTile));
					bm.Save(sTile, ImageFormat.Png);
				}
			}
			return sTile;
		}

		/// <summary>
		/// An App on the service's ini section, with the user when one is named (kept per user).
		/// </summary>
		private App GetApp(string sUserName)
		{
			lock (m_dicApps)
			{
				App app;
				if (!m_dicApps.TryGetValue(sUserName ?? "", out app))
				{
					app = new App(App.GetDornenoAdminIniPath(), App.GetSectionFromCommandLine(null));
					if (!string.IsNullOrEmpty(sUserName))
						app.User = new DornenoUser(app, sUserName);
					m_dicApps[sUserName ?? ""] = app;
				}
				return app;
			}
		}

		private static string Hash(string s)
		{
			using (SHA1 sha = SHA1.Create())
				return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").Substring(0, 16);
		}
	}
}

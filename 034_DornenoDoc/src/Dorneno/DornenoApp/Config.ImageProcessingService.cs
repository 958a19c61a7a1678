using System;
using System.Drawing.Drawing2D;
using System.IO;

namespace Dorneno.DornenoApp
{
	/// <summary>
	/// Settings of the image processing service (014).
	/// </summary>
	public partial class Config
	{
		/// <summary>
		/// TCP port of the image processing service (setting IMAGEPROCESSINGSERVICETCPCHANNEL;
		/// 0, the default, lets the service use 9000).
		/// </summary>
		public int ImageProcessingServiceTcpChannel
		{
			get { return Dorneno.DornenoDoc.DornenoGlobal.ConvertNullToInt32(GetGlobalVar("IMAGEPROCESSINGSERVICETCPCHANNEL", "0")); }
		}

		/// <summary>
		/// Folder of the fonts used when files are rendered (setting FONTSPATH; default the
		/// system's fonts folder, /usr/share/fonts where the system names none).
		/// </summary>
		public string FontsPath
		{
			get
			{
				string sDefault = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
				if (string.IsNullOrEmpty(sDefault) || !Directory.Exists(sDefault))
					sDefault = "/usr/share/fonts";
				return GetGlobalVar("FONTSPATH", sDefault);
			}
		}

		/// <summary>
		/// How the file viewer scales page images (setting FILEVIEWERINTERPOLATIONMODE, a name of
		/// InterpolationMode; default HighQualityBicubic).
		/// </summary>
		public InterpolationMode FileviewerInterpolationMode
		{
			get
			{
				InterpolationMode mode;
				if (Enum.TryParse(GetGlobalVar("FILEVIEWERINTERPOLATIONMODE", ""), true, out mode) && mode != InterpolationMode.Invalid)
					return mode;
				return InterpolationMode.HighQualityBicubic;
			}
		}
	}
}

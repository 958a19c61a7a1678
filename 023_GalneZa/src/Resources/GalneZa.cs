using System.Globalization;
using System.Resources;

namespace GalneZa.Resources
{
	/// <summary>
	/// The texts of the GalneZa program (Resources/GalneZa.resx, embedded as
	/// GalneZa.Resources.GalneZa.resources).
	/// </summary>
	internal class GalneZa
	{
		private static ResourceManager s_resourceMan;

		internal static ResourceManager ResourceManager
		{
			get
			{
				if (s_resourceMan == null)
					s_resourceMan = new ResourceManager("GalneZa.Resources.GalneZa", typeof(GalneZa).Assembly);
				return s_resourceMan;
			}
		}

		internal static CultureInfo Culture { get; set; }

		/// <summary>
		/// Shown after a word list was linked: %1 the list's name, %2 the book's name.
		/// </summary>
		internal static string WordListLink
		{
			get { return ResourceManager.GetString("WordListLink", Culture); }
		}
	}
}

using System.IO;

namespace Dorneno.DornenoNetwork.Mime
{
	/// <summary>
	/// A file to be sent with a mail: its name, content and (for an image in the HTML) its
	/// content ID.
	/// </summary>
	public class Attachment
	{
		public string FileName;
		public string CID = string.Empty;
		public byte[] FileData;

		/// <summary>
		/// The file, read now.
		/// </summary>
		public Attachment(string sPath)
		{
			FileName = Path.GetFileName(sPath);
			FileData = File.ReadAllBytes(sPath);
		}

		/// <summary>
		/// The content of the stream, named after the path.
		/// </summary>
		public Attachment(string sPath, Stream stream)
		{
			FileName = Path.GetFileName(sPath);
			using (MemoryStream ms = new MemoryStream())
			{
				stream.CopyTo(ms);
				FileData = ms.ToArray();
			}
		}
	}
}

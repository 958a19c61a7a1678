namespace Dorneno.BackgroundServices
{
	/// <summary>
	/// A file (BLOB item) named in the FILES parameter of a process (JSON, e.g. {"FileKey": "..."}).
	/// </summary>
	public class FileInformation
	{
		public string FileKey { get; set; }
	}
}

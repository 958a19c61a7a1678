namespace Dorneno.ImageProcessingService
{
using System;
using System.IO;

	/// <summary>
	/// The calls of the image processing service that remote callers make through
	/// tcp://host:port/ImageProcessingServiceCall (implemented by ImageProcessingServiceCall).
	/// </summary>
	public interface IImageProcessingServiceCall
	{
		byte[] GenerateThumbnail(string sBlobKey, string sType);
		byte[] GenerateThumbnail(string sBlobKey, string sType, string sUserName);
		string ConvertToPNG(string sItemKey, int iTargetWidth, int iTargetHeight);
		string ConvertToPNG(string sItemKey, int iTargetWidth, int iTargetHeight, string sUserName);
		/// <summary>
		/// The file overload takes the format from the file name; the stream overload needs
		/// sExtension because a stream has no name.
		/// </summary>
		MemoryStream CreatePngThumbnailStream(string sFile, System.Drawing.Size size, int iPageNumber);
		MemoryStream CreatePngThumbnailStream(Stream strInput, string sExtension, System.Drawing.Size size, int iPageNumber);
		/// <summary>
		/// ScanToPNG returns the stream itself instead of a flag plus a ref stream.
		/// </summary>
		[Obsolete("Use ScanToPNG instead of ScansToPNG.")]
		bool ScansToPNG(string sSourceFilePath, ref MemoryStream msOutput, string sItemName, string sPageNumber, int iWidth, int iHeight);
		MemoryStream ScanToPNG(string sSourceFilePath, string sItemName, string sPageNumber, int iWidth, int iHeight);
		string ScanPageToImage(string sSourceFilePath, int iWidth, int iHeight);
		int GetPageCount(string sFileName);
		string ConvertToSVG(string sItemKey, int iPageNumber);
		string ConvertToSVG(string sItemKey, int iPageNumber, bool bUnlinkedFile);
		/// <summary>
		/// The default of bReturnMaxPageLimitExceedError is compiled into each caller, so changing
		/// it takes effect only when callers are rebuilt.
		/// </summary>
		string ConvertToSVG(string sItemKey, int iPageNumber, bool bUnlinkedFile, string sUserName, bool bReturnMaxPageLimitExceedError = false);
		string GetDeepZoomTile(string sTempPath, string sUserName, string sItemKey, string sFile, int iTileLevel, int iTilePositionX, int iTilePositionY);
	}
}

/*
 * Exposes image operations (thumbnails, PNG and SVG conversion, scanned-page rendering, page
 * counts and deep-zoom tiles) to remote callers over .NET Remoting. Each method traces the call
 * when tracing is on, then hands the work to an application object, a static image helper or the
 * tile handler. The type is registered in single-call mode, so every remote call gets a fresh
 * instance, and the shared application object and the tile handler therefore live in static
 * fields. The host must set GlobalDornenoApp before calls arrive. Methods that accept a user name
 * get a per-user application object, cached for ten minutes.
 */
namespace Dorneno.ImageProcessingService
{
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.ServiceProcess;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.ServiceBase;
using Dorneno.DornenoImage;
using System.Runtime.Caching;
using Dorneno.DeepZoom;

	public class ImageProcessingServiceCall : MarshalByRefObject, IImageProcessingServiceCall
	{
		/// <summary>
		/// Shared by all instances; it stays null until the host assigns it through
		/// GlobalDornenoApp.
		/// </summary>
		private static App m_oApp = null;
        /// <summary>
        /// There is one tile handler for all instances, because single-call mode creates a new
        /// instance per request and an instance field would not outlive that request.
        /// </summary>
        private static DynamicDeepZoomHandler m_ddzh = new DynamicDeepZoomHandler();
	
		/// <summary>
		/// With no user name, the lookup falls back to the shared application object.
		/// </summary>
		public byte[] GenerateThumbnail(string sBlobKey, string sType)
		{
            return GenerateThumbnail(sBlobKey, sType, null);
        }

        public byte[] GenerateThumbnail(string sBlobKey, string sType, string sUserName)
       {
            // Stays null if the lookup or the thumbnail call throws, so the caller receives null
            // instead of an exception.
            byte[] obOutput = null;
            try
            {
                if (BaseD5Service.TracingEnabled)
                    Trace.WriteLine("Call received GenerateThumbnail :" + sBlobKey + " Type:" + sType);
                obOutput = GetDornenoApp(sUserName).Item.GetThumbnail(sBlobKey, sType);
            }
            catch (Exception err)
            {
                Trace.WriteLine(err);
            }
            // return output
            return obOutput;
        }

        public string ConvertToPNG(string sItemKey, int iTargetWidth, int iTargetHeight)
        {
            return ConvertToPNG(sItemKey, iTargetWidth, iTargetHeight, null);
        }
        
        public string ConvertToPNG(string sItemKey, int iTargetWidth, int iTargetHeight, string sUserName)
		{
            // Returned as an empty string when the conversion throws.
            string sResult = string.Empty;
            try
            {
                if (BaseD5Service.TracingEnabled)
                    Trace.WriteLine("Call received ConvertToPNG :" + sItemKey + " Widhth:" + iTargetWidth.ToString() + " Height: " + iTargetHeight.ToString());
                sResult = GetDornenoApp(sUserName).Item.ConvertToPNG(sItemKey, iTargetWidth, iTargetHeight);
            }
            catch (System.Exception e)
            {
                Trace.WriteLine(e);
            }
            return sResult;
		}
       
        /// <summary>
        /// Uses only the shared application object; any exception is traced and null is returned.
        /// </summary>
        public MemoryStream CreatePngThumbnailStream(string sFile, System.Drawing.Size size, int iPageNumber)
        {
           try
            {
                if (BaseD5Service.TracingEnabled)
                    Trace.WriteLine("Call received CreatePngThumbnailStream - File :" + sFile + " Page Number:" + iPageNumber.ToString());
                return GlobalDornenoApp.Item.CreatePngThumbnailStream(sFile, size, iPageNumber);
            }
            catch (Exception error)
            {
                Trace.WriteLine(error);
            }
            return null;
        }

        /// <summary>
        /// Unlike the file overload, this one has no try/catch, so failures propagate to the remote
        /// caller.
        /// </summary>
        public MemoryStream CreatePngThumbnailStream(Stream strInput, string sExtension, System.Drawing.Size size, int iPageNumber)
        {
            if (BaseD5Service.TracingEnabled)
                Trace.WriteLine("Call received CreatePngThumbnailStream to save file stream to a PNG");
            return GlobalDornenoApp.Item.CreatePngThumbnailStream(strInput, sExtension, size, iPageNumber);
        }
         
        /// <summary>
        /// Fills the caller's stream through the shared application object and returns its success
        /// flag; ScanToPNG returns the stream instead.
        /// </summary>
        [Obsolete("Use ScanToPNG instead of ScansToPNG.")]
        public bool ScansToPNG(string sSourceFilePath, ref MemoryStream msOutput, string sItemName, string sPageNumber, int iWidth, int iHeight)
        {
            if (BaseD5Service.TracingEnabled)
                Trace.WriteLine("Call received ScansToPNG - File :" + sSourceFilePath + " Page Number:" + sPageNumber);
            return GlobalDornenoApp.Item.ScansToPNG(sSourceFilePath, ref msOutput, sItemName, sPageNumber, iWidth, iHeight);
        }

        public MemoryStream ScanToPNG(string sSourceFilePath, string sItemName, string sPageNumber, int iWidth, int iHeight)
        {
            try
            {
                if (BaseD5Service.TracingEnabled)
                    Trace.WriteLine(string.Format("Call received: ScanToPNG({0},{1})", sSourceFilePath, sPageNumber));
                // Handed to the caller on success, who then owns it; on a false result it is
                // disposed here and null is returned.
                MemoryStream stream = new MemoryStream();
                // The interpolation mode is read from the shared configuration, so
                // GlobalDornenoApp must already be set.
                if (ImageTransform.ScansToPNG(
                        sSourceFilePath, ref stream, sItemName, sPageNumber, iWidth, iHeight, GlobalDornenoApp.Config.FileviewerInterpolationMode))
                    return stream;
                stream.Dispose();
            }
            catch (Exception error)
            {
                Trace.WriteLine(error);
            }
            return null;
        }

        public static DornenoApp.App GlobalDornenoApp
        {
            get { return m_oApp; }
            set { m_oApp = value; }
        }

        /// <summary>
        /// Resolves the application object for a call. A null or empty user name gives the shared
        /// object. Otherwise the cache key is the constant prefix followed by the user name, and a
        /// miss builds a new object for that user. For example, two calls with the same user name
        /// within ten minutes share one object, and the first call after expiry builds a fresh one.
        /// </summary>
        private DornenoApp.App GetDornenoApp(string sUserName)
        {
            if (string.IsNullOrEmpty(sUserName))
            {
                return GlobalDornenoApp;
            }
            const string MEMORYCACHEKEY = "DornenoImgApp";
            string appname = MEMORYCACHEKEY + sUserName;
            if (MemoryCache.Default.Contains(appname))
            {
                return MemoryCache.Default.Get(appname) as DornenoApp.App;
            }
            // Built from the admin ini path and the command-line section, then bound to the
            // requested user before it is cached.
            DornenoApp.App app = new App(
                           App.GetDornenoAdminIniPath(),
                           App.GetSectionFromCommandLine(null)
                           );
            app.User = new DornenoUser(app, sUserName);
            // The expiry is absolute, ten minutes after creation, and is not extended when the
            // entry is read.
            MemoryCache.Default.Add(appname, app, DateTimeOffset.Now.AddMinutes(10));
            return app;
        }

        /// <summary>
        /// Renders a scanned page to a png image.
        /// </summary>
        /// <param name="sSourceFilePath">local file path or VFS path with file name</param>
        /// <param name="iWidth">desired width for generated image</param>
        /// <param name="iHeight">desired height for generated image</param>
        /// <returns>full path to generated png image</returns>
        public string ScanPageToImage(string sSourceFilePath, int iWidth, int iHeight)
        {
            try
            {
                if (BaseD5Service.TracingEnabled)
                    Trace.WriteLine(string.Format("Call received: ScanPageToImage({0})", sSourceFilePath));
                // Errors are traced, and null is returned in place of the path.
                return ImageTransform.ScanPageToImage(sSourceFilePath, iWidth, iHeight, GlobalDornenoApp.Config.FileviewerInterpolationMode);
            }
            catch (Exception error)
            {
                Trace.WriteLine(error);
            }
            return null;
        }

		/// <param name="sFileName">local file path or VFS path with file name</param>
		/// <returns>number of pages in the file</returns>
        public int GetPageCount(string sFileName)
        {
            if (BaseD5Service.TracingEnabled)
                Trace.WriteLine(string.Format("Call received: GetPageCount({0})", sFileName));
            // Passes a null fonts path when the shared application object is unset, so this call
            // does not need it assigned.
            string fontsPath = GlobalDornenoApp != null ? GlobalDornenoApp.Config.FontsPath : null;
            return DornenoThumbnail.GetPageCount(sFileName, fontsPath);
        }

        /// <summary>
        /// The overloads chain down in turn: linked file, then no user name (the shared application
        /// object), then no page-limit error.
        /// </summary>
        public string ConvertToSVG(string sItemKey, int iPageNumber)
        {
            return ConvertToSVG(sItemKey, iPageNumber, false);
        }

        public string ConvertToSVG(string sItemKey, int iPageNumber, bool bUnlinkedFile)
        {
            return ConvertToSVG(sItemKey, iPageNumber, bUnlinkedFile, null);
        }

        public string ConvertToSVG(string sItemKey, int iPageNumber, bool bUnlinkedFile, string sUserName, bool bReturnMaxPageLimitExceedError = false)
        {
            if (BaseD5Service.TracingEnabled)
                Trace.WriteLine(string.Format("Call received: ConvertToSVG({0},{1},{2})", sItemKey, iPageNumber, bUnlinkedFile));
            // The callee takes bUnlinkedFile before the page number, the reverse of this method's
            // parameter order.
            return DornenoSvgDocument.ConvertToSVG(GetDornenoApp(sUserName), sItemKey, bUnlinkedFile, iPageNumber, bReturnMaxPageLimitExceedError);
        }

        /// <summary>
        /// This method is used to get the image of a DeepZoom tile
        /// </summary>
        /// <param name="sTempPath">Path where tile images should be stored</param>
        /// <param name="sUserName">user that will generate the tiles</param>
        /// <param name="sItemKey">item key</param>
        /// <param name="sFile">file</param>
        /// <param name="iTileLevel">detail of the tile</param>
        /// <param name="iTilePositionX">horizontal position</param>
        /// <param name="iTilePositionY">vertical position</param>
        /// <returns>full path to tile image</returns>
        public string GetDeepZoomTile(string sTempPath, string sUserName, string sItemKey, string sFile, int iTileLevel, int iTilePositionX, int iTilePositionY)
        {
            if (BaseD5Service.TracingEnabled)
                Trace.WriteLine(string.Format("Call received: GetDeepZoomTile({0},{1},{2},{3},{4})", 
                    sUserName, sItemKey, iTileLevel, iTilePositionX, iTilePositionY));
            // Delegates to the static handler, so every remote call shares its state.
            return m_ddzh.GetDeepZoomTile(
                sTempPath, sUserName, sItemKey, sFile,
                iTileLevel, iTilePositionX, iTilePositionY);
        }
    }
}

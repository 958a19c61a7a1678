/*
 * Stores an image file and a three-page PDF as file items under a new document on the test
 * database. It then makes a .NET Remoting proxy for the image processing service and calls each of
 * its operations on those items or on their stored file paths, printing a size summary of every
 * image it gets back. Results that come back as file paths are read straight from disk, so client
 * and service must share one file system, as they do on 127.0.0.1. The last calls use a freshly
 * generated key that matches no item.
 */
using System;
using System.Drawing;
using System.IO;
using Backend;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNias;
using Dorneno.ImageProcessingService;

namespace Examples
{
    // J10 - a remote caller of the image processing service (014), which must be running:
    //   cd 014_DornenoImageProcessingService/bin/Debug && mono Dorneno.ImageProcessingService.exe /console
    // It stores two file items (an image and a 3-page PDF) on the test database, then calls the
    // service over .NET Remoting TCP as the product's callers do and prints what comes back.
    // mono examples/bin/Debug/Examples.exe ImageProcessingClient [port] [path of DornenoAdmin.ini]
    public static class ImageProcessingClient
    {
        public static void Run(string[] args)
        {
            // The ini path is the second argument, so giving one means giving a port first.
            string ini = (args.Length > 1) ? args[1] : App.GetDornenoAdminIniPath();
            App app = new App(ini);
            if (!app.DataConn.ValidConnection())
            {
                Console.WriteLine("no database: " + app.DataConn.DatabaseConnectionErrorMessage);
                return;
            }
            // int.Parse throws on a non-numeric port argument; a configured value of 0 falls back
            // to 9000.
            int port = (args.Length > 0) ? int.Parse(args[0]) : app.Config.ImageProcessingServiceTcpChannel;
            if (port == 0)
                port = 9000;

            // the file items that a user stored (under DOCROOT, as the item model example sets it)
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "imageprocessing");
            ParamSql.Exec(app, "REPLACE INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES ('DOCROOT', @p0)", Path.Combine(Path.GetTempPath(), "dorneno-docroot"));
            // A new App is built after DOCROOT is written, so the items below are made by an App
            // created with that setting already in place.
            app = new App(ini);
            OGaltaNiaDocument doc = new OGaltaNiaDocument { Application = app };
            doc.NewItem("", "DOCUMENT");
            OGaltaNiaBlob photo = new OGaltaNiaBlob { Application = app };
            photo.NewItem(doc.ItemKey, "BLOB", "", Path.Combine(data, "photo.png"));
            OGaltaNiaBlob pdf = new OGaltaNiaBlob { Application = app };
            pdf.NewItem(doc.ItemKey, "BLOB", "", Path.Combine(data, "three-pages.pdf"));
            Console.WriteLine("items: photo " + photo.ItemKey + " (400x200 PNG), pdf " + pdf.ItemKey);

            string url = "tcp://127.0.0.1:" + port + "/ImageProcessingServiceCall";
            // no channel to register: the tcp client channel is loaded when first needed (machine.config)
            IImageProcessingServiceCall svc = (IImageProcessingServiceCall)Activator.GetObject(typeof(IImageProcessingServiceCall), url);
            Console.WriteLine("== J10 calls to " + url);

            byte[] thumb = svc.GenerateThumbnail(photo.ItemKey, "128x128");
            Console.WriteLine("GenerateThumbnail(photo, 128x128): " + Describe(thumb));
            Console.WriteLine("GenerateThumbnail(photo, SMALL): " + Describe(svc.GenerateThumbnail(photo.ItemKey, "SMALL")));

            string png = svc.ConvertToPNG(pdf.ItemKey, 300, 300);
            Console.WriteLine("ConvertToPNG(pdf, 300, 300): " + png + " " + Describe(File.ReadAllBytes(png)));

            Console.WriteLine("GetPageCount(pdf file): " + svc.GetPageCount(pdf.FileName));

            string svg = svc.ConvertToSVG(pdf.ItemKey, 1);
            // If the SVG has no xlink:href, IndexOf gives -1 and only the first 39 characters
            // print; if fewer than 40 characters follow the match, Substring throws.
            Console.WriteLine("ConvertToSVG(pdf, 1): " + svg.Length + " chars: " + svg.Substring(0, svg.IndexOf("xlink:href") + 40) + "...");
            Console.WriteLine("ConvertToSVG(pdf, 4, returnMaxPageErr): " + svc.ConvertToSVG(pdf.ItemKey, 4, false, null, true));

            string tiles = Path.Combine(Path.GetTempPath(), "dorneno-deepzoom");
            string tile = svc.GetDeepZoomTile(tiles, null, photo.ItemKey, "", 9, 1, 0);
            Console.WriteLine("GetDeepZoomTile(photo, level 9, 1, 0): " + tile + " " + Describe(File.ReadAllBytes(tile)));
            tile = svc.GetDeepZoomTile(tiles, null, photo.ItemKey, "", 8, 0, 0);
            Console.WriteLine("GetDeepZoomTile(photo, level 8, 0, 0): " + tile + " " + Describe(File.ReadAllBytes(tile)));

            // A using statement accepts a null stream and skips the dispose, so the null check
            // inside is enough when the page doesn't exist.
            using (MemoryStream ms = svc.CreatePngThumbnailStream(pdf.FileName, new Size(100, 100), 3))
                Console.WriteLine("CreatePngThumbnailStream(pdf file, 100x100, page 3): " + (ms == null ? "no such page" : Describe(ms.ToArray())));
            // Unlike the call above, this result is not checked for null before ToArray.
            using (MemoryStream ms = svc.ScanToPNG(photo.FileName, "scan", "1", 50, 50))
                Console.WriteLine("ScanToPNG(photo file, 50x50): " + Describe(ms.ToArray()));
            string scanPng = svc.ScanPageToImage(photo.FileName, 200, 200);
            Console.WriteLine("ScanPageToImage(photo file, 200x200): " + scanPng + " " + Describe(File.ReadAllBytes(scanPng)));

            Console.WriteLine("== errors");
            string missing = DornenoGlobal.DornenoGetUID();
            // Only the ConvertToSVG call below is wrapped in try/catch; an exception from these
            // two would end Run, since Remoting rethrows service exceptions on the caller.
            Console.WriteLine("GenerateThumbnail(missing item): " + (svc.GenerateThumbnail(missing, "SMALL") == null ? "null" : "bytes"));
            Console.WriteLine("ConvertToPNG(missing item): '" + svc.ConvertToPNG(missing, 100, 100) + "'");
            try
            {
                svc.ConvertToSVG(missing, 1);
            }
            catch (Exception ex)
            {
                Console.WriteLine("ConvertToSVG(missing item): " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Decodes the bytes with System.Drawing to report width, height and length; null prints as
        /// "null", and data that isn't a readable image makes Image.FromStream throw.
        /// </summary>
        private static string Describe(byte[] png)
        {
            if (png == null)
                return "null";
            using (Image img = Image.FromStream(new MemoryStream(png)))
                return "PNG " + img.Width + "x" + img.Height + " (" + png.Length + " bytes)";
        }
    }
}

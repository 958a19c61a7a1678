/*
 * Hosts the QuadeRen image processing service inside the test process and checks its remoting
 * calls on a generated PNG and a three-page PDF. ImageServiceHost is an xUnit class fixture, so
 * one host, port and App serve every test in ImageProcessingServiceTests, and Dispose stops the
 * service after them. The host reserves a port, stores it in GLOBAL_VAR only while OnStart reads
 * its settings, and then reaches the service through a TCP remoting proxy. NewBlob and NewPng make
 * the items the calls work on, and SizeOf decodes returned image bytes so tests can compare pixel
 * sizes.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Backend.Tests.GaltaNias;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.GaltaNias;
using Dorneno.ImageProcessingService;
using Xunit;

namespace Backend.Tests.ImageProcessing
{
    // 014's QuadeRen started in this process on a free port (setting IMAGEPROCESSINGSERVICETCPCHANNEL
    // while it starts), called through IImageProcessingServiceCall over a real TCP remoting channel.
    public sealed class ImageServiceHost : IDisposable
    {
        public readonly int Port;
        public readonly IImageProcessingServiceCall Service;
        public readonly App App;
        public readonly string Pdf = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "ImageProcessing", "three-pages.pdf");
        // the test project has no System.ServiceProcess reference: the service is reached by reflection
        private readonly object m_Service = Activator.CreateInstance(typeof(ImageProcessingServiceCall).Assembly.GetType("Dorneno.ImageProcessingService.QuadeRen"));

        public ImageServiceHost()
        {
            // Binding to port 0 lets the OS pick a free port, which is read and then released so
            // the service can bind it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            Port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            App = ItemModelTests.NewApp();
            ParamSql.Exec(App, "REPLACE INTO GLOBAL_VAR (SESSION_VARIABLE, SESSION_VALUE) VALUES ('IMAGEPROCESSINGSERVICETCPCHANNEL', @p0)", Port.ToString());
            try
            {
                Invoke("OnStart", new object[] { new string[0] });
            }
            finally
            {
                // The setting is removed even if OnStart throws, so later Apps on the test
                // database don't read this port.
                App.DataConn.SqlExec("DELETE FROM GLOBAL_VAR WHERE SESSION_VARIABLE = 'IMAGEPROCESSINGSERVICETCPCHANNEL'");
            }
            Service = (IImageProcessingServiceCall)Activator.GetObject(typeof(IImageProcessingServiceCall), "tcp://127.0.0.1:" + Port + "/ImageProcessingServiceCall");
        }

        public void Dispose()
        {
            try
            {
                // OnStop is non-public, so it is called through reflection, which wraps anything
                // it throws in TargetInvocationException.
                Invoke("OnStop", new object[0]);
            }
            // OnStop unregisters its channel, which OnStart left unregistered when a test before it had
            // registered a channel named "tcp" in this process
            catch (TargetInvocationException e) when (e.InnerException is System.Runtime.Remoting.RemotingException)
            {
            }
        }

        private void Invoke(string name, object[] args)
        {
            m_Service.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(m_Service, args);
        }

        public OGaltaNiaBlob NewBlob(string file)
        {
            OGaltaNiaDocument doc = ItemModelTests.New<OGaltaNiaDocument>(App, "", "DOCUMENT");
            OGaltaNiaBlob blob = new OGaltaNiaBlob { Application = App };
            Assert.True(blob.NewItem(doc.ItemKey, "BLOB", "", file));
            return blob;
        }

        // a 400x200 PNG
        public string NewPng()
        {
            // Each call makes a new name, and the file is not deleted here, since the blob made
            // from it refers to it.
            string path = Path.Combine(Path.GetTempPath(), "ips-" + Guid.NewGuid().ToString("N") + ".png");
            using (Bitmap bm = new Bitmap(400, 200))
            using (Graphics g = Graphics.FromImage(bm))
            {
                g.Clear(Color.White);
                // A white 400x200 canvas with a red 160x160 square at (20,20).
                g.FillRectangle(Brushes.Red, 20, 20, 160, 160);
                bm.Save(path, ImageFormat.Png);
            }
            return path;
        }

        public static Size SizeOf(byte[] png)
        {
            using (Image img = Image.FromStream(new MemoryStream(png)))
                return img.Size;
        }
    }

    public class ImageProcessingServiceTests : IClassFixture<ImageServiceHost>
    {
        private readonly ImageServiceHost m_Host;

        public ImageProcessingServiceTests(ImageServiceHost host)
        {
            m_Host = host;
        }

        [Fact] // J09
        public void HostListensAndAnswersOverTcpRemoting()
        {
            using (TcpClient client = new TcpClient())
            {
                client.Connect(IPAddress.Loopback, m_Host.Port);
                Assert.True(client.Connected);
            }
            Assert.Equal(3, m_Host.Service.GetPageCount(m_Host.Pdf));
        }

        [Fact] // J10
        public void CallsReturnThumbnailsPngSvgAndTiles()
        {
            IImageProcessingServiceCall svc = m_Host.Service;
            OGaltaNiaBlob photo = m_Host.NewBlob(m_Host.NewPng());
            OGaltaNiaBlob pdf = m_Host.NewBlob(m_Host.Pdf);

            // 400x200 fitted into 128x128 scales by 128/400 = 0.32, which gives 128x64.
            Assert.Equal(new Size(128, 64), ImageServiceHost.SizeOf(svc.GenerateThumbnail(photo.ItemKey, "128x128"))); // keeps the aspect
            string png = svc.ConvertToPNG(pdf.ItemKey, 300, 300);
            // The scale is 300/1056 ≈ 0.284 on both sides, so the width is 816 × 0.284 ≈ 232.
            Assert.Equal(new Size(232, 300), ImageServiceHost.SizeOf(File.ReadAllBytes(png))); // letter page at 96 dpi, 816x1056, fitted
            string svg = svc.ConvertToSVG(pdf.ItemKey, 2);
            Assert.StartsWith("<?xml", svg);
            Assert.Contains("width=\"816\" height=\"1056\"", svg);
            Assert.Contains("data:image/png;base64,", svg);
            // Deep Zoom level n holds the image scaled to at most 2^n pixels across; 2^9 = 512 is
            // the first power of two at or above 400, so level 9 is full size.
            string tile = svc.GetDeepZoomTile(Path.GetTempPath(), null, photo.ItemKey, "", 9, 1, 0);
            Assert.Equal(new Size(144, 200), ImageServiceHost.SizeOf(File.ReadAllBytes(tile))); // level 9 = 400x200, second column
            using (MemoryStream ms = svc.CreatePngThumbnailStream(m_Host.Pdf, new Size(100, 100), 3))
                Assert.Equal(new Size(77, 100), ImageServiceHost.SizeOf(ms.ToArray()));
            using (MemoryStream ms = svc.ScanToPNG(photo.FileName, "scan", "1", 50, 50))
                Assert.Equal(new Size(50, 25), ImageServiceHost.SizeOf(ms.ToArray()));
            // Page 0 of the PNG comes back at its own 400x200 size.
            Assert.Equal(new Size(400, 200), ImageServiceHost.SizeOf(File.ReadAllBytes(svc.ScanPageToImage(photo.FileName, 0, 0))));
        }

        [Fact]
        public void DeepZoomTileOutsideTheLevelIsRefused()
        {
            OGaltaNiaBlob photo = m_Host.NewBlob(m_Host.NewPng());
            // Level 9 has only columns 0 and 1, and there is no level 10 above full size; level 0
            // is a single pixel.
            Assert.ThrowsAny<ArgumentOutOfRangeException>(() => m_Host.Service.GetDeepZoomTile(Path.GetTempPath(), null, photo.ItemKey, "", 9, 2, 0));
            Assert.ThrowsAny<ArgumentOutOfRangeException>(() => m_Host.Service.GetDeepZoomTile(Path.GetTempPath(), null, photo.ItemKey, "", 10, 0, 0));
            string top = m_Host.Service.GetDeepZoomTile(Path.GetTempPath(), null, photo.ItemKey, "", 0, 0, 0);
            Assert.Equal(new Size(1, 1), ImageServiceHost.SizeOf(File.ReadAllBytes(top)));
        }

        [Fact]
        public void MissingItemGivesTheCallsError()
        {
            IImageProcessingServiceCall svc = m_Host.Service;
            string missing = DornenoGlobal.DornenoGetUID();
            // A key with no item fails differently for each call: null, an empty path, and
            // FileNotFoundException.
            Assert.Null(svc.GenerateThumbnail(missing, "SMALL"));
            Assert.Equal("", svc.ConvertToPNG(missing, 100, 100));
            Assert.ThrowsAny<FileNotFoundException>(() => svc.ConvertToSVG(missing, 1));
            OGaltaNiaBlob pdf = m_Host.NewBlob(m_Host.Pdf);
            // Called with 4 and the last flag set on the three-page PDF, ConvertToSVG answers with
            // a string starting with MAXPAGELIMITEXCEEDED instead of throwing.
            Assert.StartsWith("MAXPAGELIMITEXCEEDED", svc.ConvertToSVG(pdf.ItemKey, 4, false, null, true));
        }
    }
}

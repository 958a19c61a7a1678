/*
 * Builds an HTML report by wrapping stored fragments in an XSLT stylesheet and running it over a
 * loaded XML file. LoadXml sets the source document, and AddXslTemplate queues fragments, each
 * headed by an escaped title and an optional subtitle. Transform writes the full stylesheet to a
 * temporary file and registers the graph, table, number and utility helpers as extension objects.
 * It then transforms the document and writes the decoded HTML to OutputFileName. Errors are traced
 * rather than thrown, and an empty string from Transform means failure.
 */
using System;
using System.Collections;
using System.Text;
using System.Xml;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Security;
using System.IO;
using System.Windows.Forms;
using System.Diagnostics;
using System.Threading;

namespace PriviLin
{
    public class Template
    {
        /// <summary>
        /// Shared drawing surface, created with a back reference to this Template; the graph
        /// helpers reach it through their Template reference.
        /// </summary>
        public Graph GraphControl;
        public string Title = "Management report";
        /// <summary>
        /// Source document for Transform; it stays null if LoadXml fails.
        /// </summary>
        private XPathDocument xmlDoc = null;
        /// <summary>
        /// Ordered XSL fragments for the report body; null until the first AddXslTemplate call, and
        /// again after ClearTemplates.
        /// </summary>
        private ArrayList XslTemplates = null;
        /// <summary>
        /// Created on the first Transform and kept, so later runs reuse the same helper instances.
        /// </summary>
        private ArrayList XslExtensionObjects = null;
        public string OutputDir = "";
        public string OutputFileName = "";

        public Template()
        {
            GraphControl = new Graph(this);
        }
        public void LoadXml(string sXmlFile)
        {
            try
            {
                // A load failure is ignored, which leaves any earlier document in place.
                xmlDoc = new XPathDocument(sXmlFile);
            }
            catch (Exception)
            {
            }
        }
        public void AddXslTemplate(string sTemplateXsl, String sTitle, string sSubTitle)
        {
            try
            {
                if (XslTemplates == null)
                    XslTemplates = new ArrayList();
                string sTMP = string.Empty;
                sTMP = "<br/><span class=\"Title\">" + SecurityElement.Escape(sTitle) + "</span><br/>";
                // A null subtitle throws here; the catch traces the error and the fragment is not
                // added.
                if (sSubTitle.Trim().Length > 0)
                    sTMP += "<span class=\"Subtitle\">" + SecurityElement.Escape(sSubTitle) + "</span><br/>";
                // Every "</img>" in the fragment is replaced by Global.ImageNewXsl(0), and
                // Global.ImageXslText(1) is appended after the fragment.
                sTemplateXsl = sTMP + sTemplateXsl.Replace("</img>", Global.ImageNewXsl(0)) +
                    Global.ImageXslText(1) +"<br/>";
                XslTemplates.Add(sTemplateXsl);
            }
            catch (Exception xe)
            {
                Trace.Write(xe);
            }
        }
        public void ClearTemplates()
        {
            XslTemplates = null;
        }
        public string Transform()
        {
            string sResult = string.Empty;
            try
            {
                string sTempFileXsl = Path.GetTempFileName();
                XsltArgumentList xslArg = new XsltArgumentList();
                using (StreamWriter streamw = new StreamWriter(sTempFileXsl))
                {
                    Trace.Write("Starting transform");
                    if (XslExtensionObjects == null)
                    {
                        XslExtensionObjects = new ArrayList();
                        XslExtensionObjects.Add(new BarGraph(this));
                        XslExtensionObjects.Add(new LineGraph(this));
                        XslExtensionObjects.Add(new PieGraph(this));
                        XslExtensionObjects.Add(new Utility());
                        XslExtensionObjects.Add(new Table());
                        XslExtensionObjects.Add(new Numbers());
                        XslExtensionObjects.Add(GraphControl);
                    }

                    streamw.WriteLine("<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"\r\n");
            
                    foreach (object o in XslExtensionObjects)
                    {
                        // The namespace prefix is the type name without "PriviLin.", so BarGraph
                        // becomes xmlns:BarGraph="urn:BarGraph"; the same URN is registered in
                        // xslArg so that stylesheet calls reach that object.
                        string ns = o.GetType().ToString().Replace("PriviLin.", "");
                        streamw.WriteLine("    xmlns:" + ns + "=\"urn:" + ns + "\"\r\n");
                        xslArg.AddExtensionObject("urn:" + ns, o);
                    }

                    streamw.WriteLine(">\r\n" +
                        "<xsl:template match=\"/\">\r\n");
                    streamw.WriteLine("<html>\r\n<xsl:comment> saved from url=(0014)about:internet </xsl:comment>\r\n" +
                        "<head><title>" + SecurityElement.Escape(Title) + "</title>" +
                        "<style>");
                    streamw.WriteLine("  SPAN.Title { font-family: Tahoma; font-size: 14pt; font-weight: bold; }");
                    streamw.WriteLine("  SPAN.Subtitle { font-family: Tahoma; font-size: 9pt; }");
                    streamw.WriteLine("  .img0 { display:none;border-width:0px }");
                    streamw.WriteLine("  .img1 { display:none;border-width:0px }");
                    streamw.WriteLine("</style>" +
                        "<script type='text/javascript'>");
                    // The script text comes from an embedded resource, and the body calls its
                    // BodyOnLoad when the page loads.
                    streamw.WriteLine(Global.GetResourceText("Javascript.DornenoXslGraph.js") + "</script></head><body onload='BodyOnLoad()'>");
                    // If no fragment was added, XslTemplates is null, this loop throws, and the
                    // outer catch returns an empty result.
                    foreach (string s in XslTemplates)
                    {
                        Trace.Write("Adding xsl: " + s);
                        streamw.WriteLine(s);
                    }
                    streamw.WriteLine("\r\n</body></html>" +
                        "</xsl:template>\r\n" +
                        "</xsl:stylesheet>");
                    streamw.Close();
                }

                XslTransform octransform = new XslTransform();
                try
                {
                    Trace.Write("Starting transform");
                    octransform.Load(sTempFileXsl);
                }
                catch (System.Xml.XmlException xe)
                {
                    // A load error is only traced, and execution continues.
                    Trace.Write(xe);
                }

                // A directory part of OutputFileName is created if missing.
                OutputDir = System.IO.Path.GetDirectoryName(OutputFileName);
                if (OutputDir != null && OutputDir.Length > 0 && !System.IO.Directory.Exists(OutputDir))
                    System.IO.Directory.CreateDirectory(OutputDir);
                // The result is the output path unless a later step fails and clears it.
                sResult = OutputFileName;

                try
                {
                    StringBuilder sb = new StringBuilder();
                    using (StringWriter writer = new StringWriter(sb))
                    {
                        try
                        {
                            octransform.Transform(xmlDoc, xslArg, writer, null);
                        }
                        catch (System.Xml.Xsl.XsltException xe)
                        {
                            Trace.Write(xe);
                            sResult = string.Empty;
                        }
                        if (sResult.Length > 0)
                        {
                            // The output goes through Global.XmlDecode with the "!#!" marker, and
                            // empty img1 tags are then removed.
                            string sResultHtml = Global.XmlDecode(sb.ToString(), "!#!");
                            sResultHtml = sResultHtml.Replace("<img src=\"\" class=\"img1\" usemap=\"\">", "");
                            // FileMode.Create overwrites any existing file at that path.
                            using (System.IO.FileStream fs = new System.IO.FileStream(sResult, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None))
                            using (StreamWriter sw = new System.IO.StreamWriter(fs))
                            {
                                sw.Write(sResultHtml);
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Trace.Write(e);
                    sResult = string.Empty;
                }

                if (File.Exists(sTempFileXsl))
                    File.Delete(sTempFileXsl);
            }
            catch (Exception xe)
            {
                Trace.Write(xe);
            }

            // DoEvents processes pending Windows Forms messages between two short pauses before
            // the path is returned.
            Thread.Sleep(50);
            Application.DoEvents();
            Thread.Sleep(50);
            return sResult;
        }
    }
}

/*
 * Produces an HTML report by building an XSLT stylesheet from stored fragments, running it over a
 * loaded XML file and writing the output to OutputFileName. Callers load the XML, add one or more
 * fragments, set the output path, then call Transform, which returns the written file name or an
 * empty string on failure. During the transform the stylesheet can call the graph, table, number
 * and utility objects, each registered under "urn:" plus its class name. Graph calls draw onto the
 * single GraphControl this instance owns. Most errors are only written to Trace.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml.XPath;
using System.Xml.Xsl;
using System.Collections;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace PriviLin
{
    public class Template
    {
		/// <summary>
		/// Stays null if LoadXml fails, because the exception is swallowed there.
		/// </summary>
		XPathDocument xmlDoc;
		public string Title = "Management report";

		/// <summary>
		/// Null until the first AddXslTemplate and set back to null by ClearTemplates.
		/// </summary>
		ArrayList XslTemplates;
		public Graph GraphControl;

		public bool GenerateSingleImage = false;
		public bool RemoveFileNameExtension = false;

		public string OutputDir = "";
		public string OutputFileName = "";

		/// <summary>
		/// Created on the first Transform and reused afterwards, so the same graph objects,
		/// including a LineGraph's font angle, persist across transforms.
		/// </summary>
		ArrayList XslExtensionObjects =null;

		public Template()	
		{
			GraphControl = new Graph(this);
		}


		public void LoadXml(string sXmlFile)
		{
			try
			{
				xmlDoc = new XPathDocument(sXmlFile);
			}
			catch( System.Exception  )
			{
			}

		}

		/// <summary>
		/// Puts an escaped title and an optional subtitle before the fragment and replaces every
		/// "&lt;/img&gt;" with Global.ImageNewXsl(0); a null subtitle throws at Trim, is traced,
		/// and the fragment is not added.
		/// </summary>
		public void AddXslTemplate(string sTemplateXsl,string sTitle,string sSubTitle)
		{
			try
			{
				if( XslTemplates == null)
				{
					XslTemplates = new ArrayList();
				}
				string sTitels = string.Empty;
				sTitels = "<br/>"+
					"<span class=\"Title\">"+ System.Security.SecurityElement.Escape(sTitle) +"</span><br/>";
				
				if( sSubTitle.Trim().Length > 0)
					sTitels += "<span class=\"Subtitle\">"+ System.Security.SecurityElement.Escape(sSubTitle) +"</span><br/>";

				
				sTemplateXsl = sTitels + sTemplateXsl.Replace("</img>",Global.ImageNewXsl(0));
				// In multi-image mode, a fragment with an image also gets Global.ImageXslText(1,
				// ...) built from its first xsl:text content, which is empty when there is none.
				if( !GenerateSingleImage && sTemplateXsl.IndexOf("<img")>=0)
				{
					string sTextNode = string.Empty;
					sTextNode = GetStringBetween(sTemplateXsl,"<xsl:text>","</xsl:text>");
					sTextNode = "<xsl:text>"+ sTextNode +"</xsl:text>";
					sTemplateXsl += Global.ImageXslText(1,sTextNode);
				}
			
				sTemplateXsl += "<br/>";
				XslTemplates.Add(sTemplateXsl);
			}
			catch(System.Exception ex)
			{
				Trace.Write(ex);
			}
		}
        
		public void ClearTemplates()   
		{
			XslTemplates = null;
		}

        
		public string Transform()
		{
			string sFilename=string.Empty;

			try
			{
			
    			// The stylesheet goes into a temporary file, which is deleted after the transform
    			// if it still exists.
    			string sXsl = System.IO.Path.GetTempFileName();

    			XsltArgumentList arg = new XsltArgumentList();
				
    			// create xslt transform file
    			using(StreamWriter sw = new StreamWriter(sXsl))
    			{
					Trace.Write("Starting transform");	

					if( XslExtensionObjects == null)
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

					sw.WriteLine("<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\"\r\n");
					foreach( object o in XslExtensionObjects)
					{
						// Type.ToString gives the full name, so PriviLin.LineGraph becomes
						// "LineGraph", declared as xmlns:LineGraph="urn:LineGraph"; the prefix and
						// URN must match the name used in the fragments' function calls.
						string sClass = o.GetType().ToString().Replace("PriviLin.","");
						
						sw.WriteLine("    xmlns:"+ sClass + "=\"urn:"+ sClass +"\"\r\n");
						arg.AddExtensionObject("urn:"+ sClass, o);
					}

					sw.WriteLine(">");
					sw.WriteLine("<xsl:output method=\"xml\" omit-xml-declaration=\"yes\"  doctype-public=\"-//W3C//DTD XHTML 1.0 Transitional//EN\" doctype-system=\"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\" indent=\"yes\" />");
    				sw.WriteLine("\r\n<xsl:template match=\"/\">\r\n");
    				
    				sw.WriteLine("<html>\r\n<xsl:comment> saved from url=(0014)about:internet </xsl:comment>\r\n"+
						"<head><title>"+ System.Security.SecurityElement.Escape(Title) +"</title><style>"
						);
					sw.WriteLine("  SPAN.Title { font-family: Tahoma; font-size: 14pt; font-weight: bold; }");
					sw.WriteLine("  SPAN.Subtitle { font-family: Tahoma; font-size: 9pt; }");
					// Unless a single image is generated, the img0 and img1 classes start hidden,
					// and the embedded script and the BodyOnLoad handler are added.
					if( !GenerateSingleImage)
					{
						sw.WriteLine("  .img0 { display:none;border-width:0px }");
						sw.WriteLine("  .img1 { display:none;border-width:0px }");
					}
					sw.WriteLine("</style>");
					if( !GenerateSingleImage)
					{
						sw.WriteLine("<script type='text/javascript'>");
						sw.WriteLine("<xsl:text disable-output-escaping=\"yes\">");
						sw.WriteLine(Global.GetResourceText("Javascript.DornenoXslGraph.js"));
						sw.WriteLine("</xsl:text>");
						sw.WriteLine("</script>");
					}
					sw.WriteLine("</head>");
					if( !GenerateSingleImage)
					{
    					sw.WriteLine("<body onload='BodyOnLoad()'>");
					}
					else
					{
    					sw.WriteLine("<body>");
					}
					// If no template was added, XslTemplates is null and this loop throws into the
					// outer catch, and Transform returns an empty string.
					foreach( string sTemplateXsl in XslTemplates) 
					{
						Trace.Write("Adding xsl: "+ sTemplateXsl);
						sw.WriteLine(sTemplateXsl);
					}
					
					sw.WriteLine("\r\n</body></html></xsl:template>\r\n</xsl:stylesheet>");
					
					sw.Close();
    			}

    			
    			// create transform object
				XslTransform trans = new XslTransform();
				

				
				try
				{
					Trace.Write("Starting transform");
					// Only XmlException is handled here; other load errors skip to the outer
					// catch, and Transform returns an empty string.
					trans.Load(sXsl);
				}
				catch( System.Xml.XmlException xe)
				{
					Trace.Write(xe);
				}

				

				
    			// output file name
				OutputDir = Path.GetDirectoryName(OutputFileName);
				if( OutputDir != null && OutputDir.Length > 0 && !Directory.Exists(OutputDir))
				{
					Directory.CreateDirectory(OutputDir);
				}

				sFilename = OutputFileName;
				try
				{
					// execute transform

					StringBuilder sb=new StringBuilder(); 
					using(StringWriter sww=new StringWriter(sb)) 
					{
						try
						{
							// The output is buffered in memory; an XsltException clears sFilename
							// so no file is written.
							trans.Transform(xmlDoc, arg, sww, null);
						}
						catch(XsltException xe)
						{
							Trace.Write(xe);
							sFilename = string.Empty;
						}

						if (sFilename.Length>0)
						{
							string s =  Global.XmlDecode(sb.ToString(),"!#!");

							// remove the empty image map
							s = s.Replace("<img src=\"\" class=\"img1\" usemap=\"\">","");

							// FileMode.Create replaces any existing file, and FileShare.None
							// blocks other access while it is written.
							using( FileStream fs = new FileStream(sFilename, FileMode.Create, FileAccess.Write, FileShare.None))
							{
								using( StreamWriter sw = new StreamWriter(fs))
								{
									sw.Write(s);
								}
							}
						}
					} 
				}
				catch( System.Exception ex)
				{
					Trace.Write(ex);
					sFilename = string.Empty;
				}
				
				// remove xsl file
				if(File.Exists(sXsl))
				{
					File.Delete(sXsl);
				}
			}
			catch( System.Exception ex)
			{
				Trace.Write(ex);
			}
			// Whether or not the transform succeeded, the Windows Forms message queue is pumped
			// between two 50 ms pauses before returning.
			Thread.Sleep(50);
			Application.DoEvents();
			Thread.Sleep(50);
			return sFilename;
		}

		/// <summary>
		/// Returns the text between the first sFindfrom and the next sFindto after it: for
		/// "a&lt;x&gt;b&lt;/x&gt;", iStart is 1, the search starts at 4, iStop is 5, and
		/// Substring(4, 1) gives "b". The result is empty when either marker is missing or src is
		/// null.
		/// </summary>
		public static string GetStringBetween(string src,string sFindfrom,string sFindto)
		{
			string sData = string.Empty;
			try
			{
				int iStart = src.IndexOf(sFindfrom);
				int iStop = src.IndexOf(sFindto,iStart+sFindfrom.Length);
					
				if( iStart < 0 || iStop < 0)
					return string.Empty;

				sData = src.Substring(iStart+sFindfrom.Length,iStop-iStart-sFindfrom.Length);
			}
			catch(System.Exception ex)
			{
				Trace.Write(ex);		
			}

			return sData;
		}

		
    }
}

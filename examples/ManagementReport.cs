/*
 * Builds an HTML management report: a Template loads the XML data and takes each part element of
 * the fragments file as an XSL template with its title and subtitle. Transform then writes the
 * report and its chart images into the output folder, whose PNG files are listed before the report
 * is printed.
 */
using System;
using System.IO;
using System.Xml;
using PriviLin;

namespace Examples
{
    // 018 PriviLin: a management report with charts from an XML file and report fragments.
    // args: [output folder] [data.xml] [report.xsl]; run under xvfb-run (the charts use WinForms)
    public static class ManagementReport
    {
        public static void Run(string[] args)
        {
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "managementreport");
            // GetFullPath resolves a relative folder against the current directory.
            string outDir = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(Path.GetTempPath(), "managementreport"));
            string xml = args.Length > 1 ? args[1] : Path.Combine(data, "items.xml");
            string xsl = args.Length > 2 ? args[2] : Path.Combine(data, "report.xsl");

            var template = new Template { Title = "Documents report" };
            template.LoadXml(xml);
            template.OutputFileName = Path.Combine(outDir, "report.html");
            var fragments = new XmlDocument();
            fragments.Load(xsl);
            foreach (XmlElement part in fragments.DocumentElement.SelectNodes("part"))
            {
                template.AddXslTemplate(part.InnerXml, part.GetAttribute("title"), part.GetAttribute("subtitle"));
            }

            string html = template.Transform();
            Console.WriteLine("Transform() returned: \"" + html + "\"");
            // An empty result stops here; otherwise the returned string is used as the report's
            // file path.
            if (html.Length == 0) return;
            foreach (string png in Directory.GetFiles(outDir, "*.png"))
            {
                Console.WriteLine("chart " + Path.GetFileName(png) + " " + new FileInfo(png).Length + " bytes");
            }
            Console.WriteLine(File.ReadAllText(html));
        }
    }
}

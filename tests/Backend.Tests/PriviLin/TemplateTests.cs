/*
 * Tests report templates. One test transforms an XML file through XSL that calls the graph and
 * count extension functions, then checks the written HTML and the chart images. The other test
 * evaluates IF conditions against a single XPath item node.
 */
using System;
using System.IO;
using System.Xml.XPath;
using PriviLin;
using Xunit;

namespace Backend.Tests.PriviLin
{
    public class TemplateTests
    {
        [Fact] // J46
        public void TransformWritesHtmlAndChartImages()
        {
            // Each run gets a fresh temporary directory, so the PNG files counted below can only
            // be the ones this transform wrote.
            string dir = Path.Combine(Path.GetTempPath(), "privilin-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string xml = Path.Combine(dir, "data.xml");
            // There are three items, two of type A and one of type B, so the count rendered in the
            // paragraph below must be 3.
            File.WriteAllText(xml, "<items><item><t>A</t></item><item><t>B</t></item><item><t>A</t></item></items>");

            var template = new Template { OutputFileName = Path.Combine(dir, "report.html") };
            template.LoadXml(xml);
            template.AddXslTemplate(
                "<xsl:value-of select=\"Graph:StartGraph(300, 200, 'Per type', 'Type', 'Count')\"/>" +
                "<xsl:value-of select=\"BarGraph:AddBarGraph(/items/item, 't', 'Items', 'Blue', 1)\"/>" +
                "<img><xsl:attribute name=\"src\"><xsl:value-of select=\"Graph:EndGraph()\"/></xsl:attribute></img>" +
                "<p><xsl:value-of select=\"Numbers:GetNumber(/items/item, 't', 1)\"/> items</p>",
                "Report", "");

            Assert.Equal(template.OutputFileName, template.Transform());
            string html = File.ReadAllText(template.OutputFileName);
            Assert.Contains("function BodyOnLoad()", html);
            Assert.Contains("<p>3 items</p>", html);
            string[] pngs = Directory.GetFiles(dir, "*.png");
            // Two images are expected: one at the 300 by 200 size passed to StartGraph and one at
            // half that size, 150 by 100. Only the first is checked to be referenced from the
            // HTML.
            Assert.Equal(2, pngs.Length);
            Assert.Contains(pngs, p => p.EndsWith("-300x200.png") && html.Contains(Path.GetFileName(p)));
            Assert.Contains(pngs, p => p.EndsWith("-150x100.png"));
        }

        [Fact] // J46: IF conditions on a text holding DATE, a value in double quotes and two dates
        public void IfConditionsOnTextQuotedValueAndDates()
        {
            XPathNodeIterator item = new XPathDocument(new StringReader("<item><t>UPDATE</t><u>Letter</u><END_DATE>2024-02-01</END_DATE><START_DATE>2024-01-01</START_DATE></item>")).CreateNavigator().Select("/item");
            item.MoveNext();
            // Each of the three conditions must evaluate to the yes branch: a comparison with a
            // single-quoted value, one with a double-quoted value, and a comparison of two date
            // texts.
            foreach (string condition in new[] { "t='UPDATE'", "u=\"Letter\"", "END_DATE>=START_DATE" })
                Assert.Equal("yes", Global.QueryEvaluate("IF|" + condition + "|yes|no", item));
        }
    }
}

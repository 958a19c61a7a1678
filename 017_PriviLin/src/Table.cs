/*
 * Builds a ranked two-column node set for use from XSLT. Counter.Count groups and aggregates the
 * input nodes, and the pairs are sorted by value in descending order. They are cut to the first
 * iMaxRecords rows if a limit is given, then written as a small XML document of row, label and
 * value elements. That document is reparsed, and an iterator over its rows is returned, or null
 * when it cannot be built.
 */
using System;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.IO;

namespace PriviLin
{
    public class Table
    {
        public Table()
        {
        }
        public XPathNodeIterator NodeTable(XPathNodeIterator nodes, string sGroupQuery, int iTableType, int iMaxRecords)
        {
            return NodeTable(nodes, sGroupQuery, "", iTableType , iMaxRecords);
        }
        public XPathNodeIterator NodeTable(XPathNodeIterator nodes, string sGroupQuery, string sSumField, int iTableType, int iMaxRecords)
        {
            string[] aGroups;
            double[] aValues;
            Counter.Count(nodes, sGroupQuery, iTableType, "1=1", sSumField, out aGroups, out aValues);

            // sorts from smallest to highest
            Array.Sort(aValues, aGroups);
            // Array.Sort moved each label together with its value, so reversing both arrays puts
            // the largest first and keeps the pairs aligned.
            Array.Reverse(aValues);
            Array.Reverse(aGroups);

            if (aGroups != null)
            {
                // Strip double .00 from values
                string[] strValues = new string[aValues.Length];
                // The trailing ".00" is removed only if every value has it, which keeps the column
                // uniform: 3 and 12 print as "3" and "12", but 3, 12 and 2.5 print as "3.00",
                // "12.00" and "2.50".
                bool bStripAll = true;
                for (int i = 0; i < aValues.Length; i++) 
                {
                    strValues[i] = aValues[i].ToString("0.00");
                    if (bStripAll && !strValues[i].EndsWith("00")) bStripAll = false;
                }

                System.IO.StringWriter sw = new System.IO.StringWriter();
                sw.Write("<root>\r\n");
                for (int j = 0; j < aGroups.Length; j++)
                {
                    // -1 means no limit; otherwise only the top iMaxRecords rows are written.
                    if ((iMaxRecords == -1) || (j < iMaxRecords))
                    {
                        if (bStripAll) 
                            strValues[j] = strValues[j].Substring(0, strValues[j].Length - 3);
                        // Labels and values are encoded so that characters such as "<" or "&"
                        // cannot break the generated XML.
                        sw.Write("<row><label>" + Utility.XmlEncode(aGroups[j]) + "</label><value>" +
                            Utility.XmlEncode(strValues[j]) + "</value></row>\r\n");
                    }
                }
                sw.Write("</root>");
                sw.Close();

                StringReader srXml = new StringReader(sw.ToString());
                XPathDocument doc = null;
                try
                {
                    doc = new XPathDocument(srXml);
                }
                catch (Exception)
                {
                }

                XPathNodeIterator nodesNew = null;
                try
                {
                    if (doc != null)
                        nodesNew = (XPathNodeIterator)doc.CreateNavigator().Evaluate("/root/row");
                }
                catch
                {
                }
                // Null when the XML did not parse or the row query failed.
                return nodesNew;
            }
            else return null;
        }

    }
}

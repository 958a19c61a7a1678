/*
 * Turns grouped counts or sums into a small XML table for use by a stylesheet. Groups are sorted
 * by value from largest to smallest and optionally cut to a row limit. They are written as
 * <root><row><label/><value/></row></root> text, which is parsed again. The result is returned as
 * an iterator over /root/row, or null when parsing fails.
 */
using System;
using System.Xml.XPath;
using System.IO;

namespace PriviLin
{
	public class Table
	{
		public Table()
		{
		}

		public XPathNodeIterator NodeTable(XPathNodeIterator nodes, string sGroupQuery, int iTableType,int iMaxRecords)
		{
			return NodeTable(nodes,sGroupQuery,"",iTableType,iMaxRecords);
		}

		public XPathNodeIterator NodeTable(XPathNodeIterator nodes, string sGroupQuery, string sSumField, int iTableType,int iMaxRecords)
		{
            string[] aGroups;
			double[] aValues;
			Counter.Count(nodes, sGroupQuery, iTableType,"1=1",sSumField, out aGroups, out aValues);
			
			// Array.Sort(keys, items) sorts the values ascending and moves each group along with
			// its value; reversing both arrays then gives descending order with the pairs still
			// matched.
			Array.Sort(aValues,aGroups);
			Array.Reverse(aValues);
			Array.Reverse(aGroups);

			if( aGroups != null)
			{
				string[] sValues = new string[aValues.Length];
				// The ".00" is dropped only if every value has zero decimals: "12.00" and "3.00"
				// become "12" and "3", but one "2.50" keeps two decimals on all rows.
				bool bDecimalsNull = true;
				for( int i=0 ; i<aValues.Length ; i++)
				{
					sValues[i] = aValues[i].ToString("0.00");
					
					if( bDecimalsNull == true)
					{
						if( !sValues[i].EndsWith("00"))
							bDecimalsNull = false;
					}
				}
			
				StringWriter sw = new StringWriter();
			
				sw.Write("<root>\r\n");
				for( int i=0 ; i<aGroups.Length ; i++)
				{
					// -1 means no limit; otherwise only the first iMaxRecords rows are written,
					// which after the sort are the largest ones.
					if( iMaxRecords == -1 || i < iMaxRecords)
					{
						if( bDecimalsNull)
							sValues[i] = sValues[i].Substring(0,sValues[i].Length-3);
					    
						sw.Write("<row><label>"+ Utility.XmlEncode(aGroups[i]) +"</label><value>"+ Utility.XmlEncode(sValues[i]) +"</value></row>\r\n");
					}
				}
				sw.Write("</root>");
				sw.Close();        

                
				// The written text is parsed back into an XPathDocument; a parse or evaluation
				// error is swallowed and the method returns null.
				StringReader sr = new StringReader(sw.ToString());
				XPathDocument doc = null;
				try
				{
    				doc = new XPathDocument(sr);
				}
				catch( System.Exception )
				{
				}
				
				XPathNodeIterator   iterator = null;
				try
				{
					if( doc != null)
						iterator = (XPathNodeIterator) 
							doc.CreateNavigator().Evaluate("/root/row");
				}
				catch 
				{
				}
				return iterator;
			}
			return null;
		}
    }
}

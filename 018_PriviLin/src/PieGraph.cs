/*
 * Builds pie charts from XML node sets in the same way as the line graphs. The overloads default
 * the filter to "1=1" and the sum field to empty. Counter.Count then yields group names and
 * values, which go to each renderer flagged in GraphControl.GraphRenderType. The ZedGraph path
 * adds one slice per group to the shared graph pane, labelled with that group's name.
 */
using System;
using System.Xml.XPath;

namespace PriviLin
{
	public class PieGraph
	{	
		Template m_Template;

        public PieGraph(Template t)
		{
            m_Template = t;
		}

		public void AddPieGraph(XPathNodeIterator nodes, string sGroupQuery, string sChartTitle, string sColor, int iGraphType)
		{	
			AddPieGraph(nodes,sGroupQuery,sChartTitle,sColor,iGraphType,"1=1","");
		}

        public void AddPieGraph(XPathNodeIterator nodes, string sGroupQuery, string sChartTitle, string sColor, int iGraphType, string sSumField)
        {
			AddPieGraph(nodes,sGroupQuery,sChartTitle,sColor,iGraphType,"1=1",sSumField);
        }

		/// <summary>
		/// iGraphType is only passed on to Counter.Count and the renderers; the ZedGraph slices use
		/// just the values and labels.
		/// </summary>
		public void AddPieGraph(XPathNodeIterator nodes, string sGroupQuery, string sChartTitle, string sColor, int iGraphType,string sIf, string sSumField)
		{
			string[] aGroups;
			double[] aValues;
			Counter.Count(nodes, sGroupQuery, iGraphType, sIf, sSumField, out aGroups, out aValues);

			if( (m_Template.GraphControl.GraphRenderType & Graph.RenderGraph.MsChart) != 0 )
			{
				RenderMSChart(aGroups, aValues, sChartTitle, sColor, iGraphType);
			}

			if( (m_Template.GraphControl.GraphRenderType & Graph.RenderGraph.ZedGraph) != 0 )
			{
				RenderZedGraph(aGroups, aValues, sChartTitle, sColor, iGraphType);
			}		
		}
        
		private void RenderMSChart(string[] aGroups,double[] aValues,string sChartTitle,string sColor,int iGraphType) 
		{
		}

		private void RenderZedGraph(string[] aGroups,double[] aValues,string sChartTitle,string sColor,int iGraphType) 
		{			
			// aValues[i] becomes the slice for label aGroups[i], so both arrays must stay in
			// matching order.
			m_Template.GraphControl.zgcGraph.GraphPane.AddPieSlices(aValues, aGroups);
		}		
	}
}

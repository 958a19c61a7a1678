/*
 * Builds line charts from XML node sets. Each overload fills in a default filter of "1=1" and an
 * empty sum field, then passes the call to the full version. That version has Counter.Count turn
 * the nodes into parallel group and value arrays. It then hands those arrays to every renderer
 * whose flag is set in the template's GraphControl.GraphRenderType. The label angle set through
 * SetFontAngle is stored and read only at render time, so it has to be set before AddLineGraph is
 * called.
 */
using System;
using System.Xml.XPath;

namespace PriviLin
{
	public class LineGraph
	{
		Template m_Template;
		/// <summary>
		/// Stays 0 until SetFontAngle is called; the value sticks for all later graphs drawn by
		/// this instance.
		/// </summary>
		int m_iFontAngle;

        public LineGraph(Template t)
		{
            m_Template = t;
		}

		public void AddLineGraph(XPathNodeIterator nodes,string sGroupQuery,string sChartTitle,string sColor,int iGraphType)
		{
			AddLineGraph(nodes,sGroupQuery,sChartTitle,sColor,iGraphType,"1=1","");
		}
		
		public void AddLineGraph(XPathNodeIterator nodes,string sGroupQuery,string sChartTitle,string sColor,int iGraphType,string sSumField)
		{
			AddLineGraph(nodes,sGroupQuery,sChartTitle,sColor,iGraphType,"1=1",sSumField);
		}

		public void SetFontAngle(int iAngle)
		{
			m_iFontAngle = iAngle;
		}

		/// <summary>
		/// The two render checks are independent flags, so when both are set the same arrays are
		/// drawn by both renderers.
		/// </summary>
		public void AddLineGraph(XPathNodeIterator nodes,string sGroupQuery,string sChartTitle,string sColor,int iGraphType,string sIf,string sSumField)
		{
			string[] aGroups;
			double[] aValues;
			Counter.Count(nodes, sGroupQuery, iGraphType, sIf, sSumField, out aGroups, out aValues);

			if ((m_Template.GraphControl.GraphRenderType & Graph.RenderGraph.MsChart) != 0) {
				RenderMSChart(aGroups, aValues, sChartTitle, sColor, iGraphType);
			}

			if ((m_Template.GraphControl.GraphRenderType & Graph.RenderGraph.ZedGraph) != 0) {
				RenderZedGraph(aGroups, aValues, sChartTitle, sColor, iGraphType);
			}
		}
        
		private void RenderMSChart(string[] aGroups,double[] aValues,string sChartTitle,string sColor,int iGraphType) 
		{
		}

        private void RenderZedGraph(string[] aGroups, double[] aValues, string sChartTitle, string sColor, int iGraphType)
        {
            // Text labels only take effect together with the Text axis type set below, and the
            // labels line up with aValues by array index.
            m_Template.GraphControl.zgcGraph.GraphPane.XAxis.Scale.TextLabels = aGroups;

            // rotate the labels
			m_Template.GraphControl.zgcGraph.GraphPane.XAxis.Scale.FontSpec.Angle = (float) m_iFontAngle;

			// change the axis to display labels instead of numbers
			m_Template.GraphControl.zgcGraph.GraphPane.XAxis.Type = ZedGraph.AxisType.Text;

			// Linear values for the Y-axis
			m_Template.GraphControl.zgcGraph.GraphPane.YAxis.Type = ZedGraph.AxisType.Linear;

			m_Template.GraphControl.zgcGraph.GraphPane.YAxis.Scale.MaxAuto = true;

			m_Template.GraphControl.zgcGraph.GraphPane.XAxis.Scale.MajorStepAuto = true;
			m_Template.GraphControl.zgcGraph.GraphPane.XAxis.Scale.MaxAuto = true;

			// For graph type 6 the Y axis is pinned to a fixed 0 to 100 range with its title
			// shown; every other type keeps the automatic maximum set above.
			if( iGraphType == 6)
			{
				m_Template.GraphControl.zgcGraph.GraphPane.YAxis.Scale.MaxAuto = false;
				m_Template.GraphControl.zgcGraph.GraphPane.YAxis.Scale.Min = 0;
				m_Template.GraphControl.zgcGraph.GraphPane.YAxis.Scale.Max = 100;
				m_Template.GraphControl.zgcGraph.GraphPane.YAxis.Title.IsVisible = true;
			}

			// The curve is added to the shared pane, so repeated calls stack several curves on one
			// graph; null X values leave each point's position to its order, putting aValues[i]
			// under aGroups[i].
			m_Template.GraphControl.zgcGraph.GraphPane.AddCurve(sChartTitle,
				null, aValues, 
				Global.GetColorFromString(sColor),
				ZedGraph.SymbolType.Triangle);
        }
	}
}

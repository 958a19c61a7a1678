/*
 * Turns grouped XPath node data into pie slices on the Template's graph control. The AddPieGraph
 * overloads set the filter to "1=1" and the sum field to empty by default. Counter.Count then
 * produces parallel label and value arrays, which go to each renderer flagged in GraphRenderType.
 * On the ZedGraph path each group becomes one slice, labelled with its group name.
 */
using System;
using System.Xml.Xsl;
using System.Xml.XPath;

namespace PriviLin
{
    public class PieGraph
    {
        private Template m_Template = null;

        public PieGraph(Template t)
        {
            m_Template = t;
        }

        public void AddPieGraph(XPathNodeIterator nodes, string sGroupQuery, string sChartTitle, string sColor, int iGraphType)
        {
            AddPieGraph(nodes, sGroupQuery, sChartTitle, sColor, iGraphType, "1=1", "");
        }
        public void AddPieGraph(XPathNodeIterator nodes, string sGroupQuery, string sChartTitle, string sColor, int iGraphType, string sSumField)
        {
            AddPieGraph(nodes, sGroupQuery, sChartTitle, sColor, iGraphType, "1=1", sSumField);
        }
        public void AddPieGraph(XPathNodeIterator nodes, string sGroupQuery, string sChartTitle, string sColor, int iGraphType, string sIf, string sSumField)
        {
            string[] aGroups;
            double[] aValues;

            Counter.Count(nodes, sGroupQuery, iGraphType, sIf, sSumField, out aGroups, out aValues);

            if ((m_Template.GraphControl.GraphRenderType & Graph.RenderGraph.MsChart) != 0)
                RenderMSChart(aGroups, aValues, sChartTitle, sColor, iGraphType);
            if ((m_Template.GraphControl.GraphRenderType & Graph.RenderGraph.ZedGraph) != 0)
                RenderZedGraph(aGroups, aValues, sChartTitle, sColor, iGraphType);
        }

        private void RenderMSChart(string[] aGroups, double[] aValues, string sChartTitle, string sColor, int iGraphType)
        {
        }
        private void RenderZedGraph(string[] aGroups, double[] aValues, string sChartTitle, string sColor, int iGraphType)
        {
            // Values and labels are paired by index, so both arrays must come from the same
            // Counter.Count call.
            ZedGraph.PieItem[] pis = m_Template.GraphControl.zgcGraph.GraphPane.AddPieSlices(aValues, aGroups);
        }
    }

}

/*
 * Groups XPath-selected nodes into labelled values through Counter.Count and draws them as a bar
 * series on the ZedGraph control held by the template's Graph. Graph.StartGraph must have created
 * that control before AddBarGraph runs. The legend flag and label angle are read only when a
 * series is rendered, so set them before calling AddBarGraph. Which renderer runs depends on the
 * Graph's render-type flags.
 */
using System;
using System.Xml.Xsl;
using System.Xml.XPath;
using ZedGraph;
using System.Windows.Forms;

namespace PriviLin
{
    public class BarGraph
    {
        private Template m_Template = null;
        private int m_iFontAngle = 0; 
        private bool m_bShowLegend = true;

        public BarGraph(Template t)
        {
            m_Template = t;
        }

        public void HideLegend()
        {
            m_bShowLegend = false;
        }
        public void ShowLegend()
        {
            m_bShowLegend = true;
        }

        public void AddBarGraph(XPathNodeIterator nodes, string sGroupQuery, string sChartTitle, string sColor, int iGraphType)
        {
            // The condition "1=1" is an XPath expression that is always true, so every node
            // passes, and no value field is given, which suits the Count and Percentage types.
            AddBarGraph(nodes, sGroupQuery, sChartTitle, sColor,iGraphType, "1=1", "");
        }

        public void AddBarGraph(XPathNodeIterator nodes, string sGroupQuery, string sChartTitle, string sColor, int iGraphType, string sSumField)
        {
            AddBarGraph(nodes, sGroupQuery, sChartTitle, sColor,iGraphType, "1=1", sSumField);
        }

        public void SetFontAngle(int iAngle)
        {
            m_iFontAngle = iAngle;
        }

        public void AddBarGraph(XPathNodeIterator nodes, string sGroupQuery, string sChartTitle, string sColor, int iGraphType, string sIf, string sSumField)
        {
            string[] aGroups;
            double[] aValues;

            // Both out arrays come back sorted by group label; for None or an unrecognised graph
            // type they stay null.
            Counter.Count(nodes, sGroupQuery, iGraphType, sIf, sSumField, out aGroups, out aValues);
            // The render type is a flag set, so Both (3) passes this test and the next one.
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
            ZedGraphControl zgc = m_Template.GraphControl.zgcGraph;

            // Each call replaces the axis labels with this call's groups, while AddBar below
            // appends another series to the same pane.
            zgc.GraphPane.XAxis.TextLabels = aGroups;
            zgc.GraphPane.XAxis.ScaleFontSpec.Angle = (float)m_iFontAngle;
            zgc.GraphPane.XAxis.Type = AxisType.Text;
            zgc.GraphPane.YAxis.Type = AxisType.Linear;
            zgc.GraphPane.YAxis.MaxAuto = true;
            zgc.GraphPane.XAxis.StepAuto = true;
            zgc.GraphPane.XAxis.MaxAuto = true;
            // Percentage values lie between 0 and 100, so the Y scale is pinned to that range
            // instead of auto-scaling.
            if ((Graph.GraphType)iGraphType == Graph.GraphType.Percentage)
            {
                zgc.GraphPane.YAxis.MaxAuto = false;
                zgc.GraphPane.YAxis.Min = 0.0;
                zgc.GraphPane.YAxis.Max = 100.0;
                zgc.GraphPane.YAxis.IsShowTitle = true;
            }
            zgc.GraphPane.Legend.IsVisible = m_bShowLegend;
            // X values are null, so the bars take ordinal positions that line up with the text
            // labels by index.
            BarItem myBar = zgc.GraphPane.AddBar(sChartTitle, null, aValues, Global.GetColorFromString(sColor));
        }
    }
}

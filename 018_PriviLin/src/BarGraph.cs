/*
 * Turns XPath node sets into bar series on a chart. AddBarGraph hands the nodes to Counter.Count,
 * which groups and aggregates them into parallel label and value arrays. It then passes those
 * arrays to each renderer whose flag is set in the Template's GraphControl. Font angle and legend
 * visibility are kept in fields and read only when a series is rendered, so they must be set
 * before the AddBarGraph call they should affect.
 */
using System;
using System.Xml.XPath;

namespace PriviLin
{
    public class BarGraph
    {
        private Template m_Template;
        private int m_iFontAngle;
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

        /// <summary>
        /// Defaults the condition to "1=1", an XPath test that is true on every node, and the sum
        /// field to empty, which only the Sum, Average, Min and Max types read.
        /// </summary>
        public void AddBarGraph(XPathNodeIterator nodes, string sGroupQuery, string sChartTitle, 
            string sColor, int iGraphType)
        {
            AddBarGraph(nodes, sGroupQuery, sChartTitle, sColor, iGraphType, "1=1", "");
        }

        public void AddBarGraph(XPathNodeIterator nodes, string sGroupQuery, string sChartTitle, 
            string sColor, int iGraphType, string sSumField)
        {
            AddBarGraph(nodes, sGroupQuery, sChartTitle, sColor, iGraphType, "1=1", sSumField);
        }

        public void SetFontAngle(int iAngle)
        {
            m_iFontAngle = iAngle;
        }

        public void AddBarGraph(XPathNodeIterator nodes, 
                                string sGroupQuery, 
                                string sChartTitle, 
                                string sColor, 
                                int iGraphType, 
                                string sIf, 
                                string sSumField)
        {
            //Need to use arrays!
            string[] aGroups;
            double[] aValues;
            Counter.Count(nodes, sGroupQuery, iGraphType, sIf, sSumField, out aGroups, out aValues);
            // Flags are tested bitwise: RenderGraph.Both is 3, so 3 & MsChart (2) and 3 & ZedGraph
            // (1) are both non-zero and both renderers run, while None (0) renders nothing.
            if ((m_Template.GraphControl.GraphRenderType & Graph.RenderGraph.MsChart) != 0)
            {
                RenderMSChart(aGroups, aValues, sChartTitle, sColor, iGraphType);
            }
            if ((m_Template.GraphControl.GraphRenderType & Graph.RenderGraph.ZedGraph) != 0)
            {
                RenderZedGraph(aGroups, aValues, sChartTitle, sColor, iGraphType);
            }
        }

        private void RenderMSChart(string[] aGroups, double[] aValues, string sChartTitle, string sColor, int iGraphType)
        {
        }

        private void RenderZedGraph(string[] aGroups, double[] aValues, string sChartTitle, string sColor, int iGraphType)
        {
            ZedGraph.ZedGraphControl zgcGraph = m_Template.GraphControl.zgcGraph;
            // A text axis puts label i under bar i, so the two arrays must stay in step, which
            // Counter.Count keeps when it sorts them together.
            zgcGraph.GraphPane.XAxis.Scale.TextLabels = aGroups;
            zgcGraph.GraphPane.XAxis.Scale.FontSpec.Angle = m_iFontAngle;
            zgcGraph.GraphPane.XAxis.Type = ZedGraph.AxisType.Text;
            zgcGraph.GraphPane.YAxis.Type = ZedGraph.AxisType.Linear;
            
            zgcGraph.GraphPane.YAxis.Scale.MaxAuto = true;
            zgcGraph.GraphPane.XAxis.Scale.MajorStepAuto = true;
            zgcGraph.GraphPane.XAxis.Scale.MaxAuto = true;

            Graph.GraphType eGraphType = (Graph.GraphType)iGraphType;
            // PercentageGroups returns shares of 100, so the Y axis is pinned to 0 to 100 instead
            // of auto-scaling.
            if (eGraphType == Graph.GraphType.Percentage)
            {
                zgcGraph.GraphPane.YAxis.Scale.MaxAuto = false;
                zgcGraph.GraphPane.YAxis.Scale.Min = 0.0d;
                zgcGraph.GraphPane.YAxis.Scale.Max = 100.0d;
                zgcGraph.GraphPane.YAxis.Title.IsVisible = true;
            }
            // Each call adds one more series to the same pane and rewrites the axis and legend
            // settings, so the last call's angle and legend choice apply to the whole chart.
            zgcGraph.GraphPane.Legend.IsVisible = m_bShowLegend;
            zgcGraph.GraphPane.AddBar(sChartTitle, null, aValues, Global.GetColorFromString(sColor));
        }
    }
}

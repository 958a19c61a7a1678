/*
 * Turns grouped XPath node data into a line chart on the graph control owned by a Template. Each
 * AddLineGraph overload supplies default arguments and calls the full overload. That overload has
 * Counter.Count reduce the nodes to parallel label and value arrays, then passes them to each
 * renderer flagged in the control's GraphRenderType. The label angle is kept on the instance, so
 * SetFontAngle must be called before AddLineGraph for it to apply.
 */
using System;
using System.Xml.Xsl;
using System.Xml.XPath;
using System.Windows.Forms;

namespace PriviLin
{
    public class LineGraph
    {
        private Template m_Template = null;
        /// <summary>
        /// Rotation for the X-axis labels; it stays 0 unless SetFontAngle is called.
        /// </summary>
        private int m_iFontAngle = 0;

        public LineGraph(Template t)
        {
            m_Template = t;
        }

        public void AddLineGraph(XPathNodeIterator nodes, string sGroupQuery, string sChartTitle, string sColor, int iGraphType)
        {
            // "1=1" is an XPath condition that is true for every node, so no node is filtered out;
            // the empty sum field is passed to Counter.Count unchanged.
            AddLineGraph(nodes, sGroupQuery, sChartTitle, sColor, iGraphType, "1=1", "");
        }
        public void AddLineGraph(XPathNodeIterator nodes, string sGroupQuery, string sChartTitle, string sColor, int iGraphType, string sSumField)
        {
            AddLineGraph(nodes, sGroupQuery, sChartTitle, sColor, iGraphType, "1=1", sSumField);
        }
        public void SetFontAngle(int iAngle)
        {
            m_iFontAngle = iAngle;
        }
        public void AddLineGraph(XPathNodeIterator nodes, string sGroupQuery, string sChartTitle, string sColor, int iGraphType, string sIf, string sSumField)
        {
            string[] aGroups;
            double[] aValues;

            Counter.Count(nodes, sGroupQuery, iGraphType, sIf, sSumField, out aGroups, out aValues);

            // Render types are bit flags, so one call can run both renderers.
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
            // On the text axis the group labels become category ticks, in the order Counter.Count
            // returned them.
            m_Template.GraphControl.zgcGraph.GraphPane.XAxis.TextLabels = aGroups;
            m_Template.GraphControl.zgcGraph.GraphPane.XAxis.ScaleFontSpec.Angle = m_iFontAngle;
            m_Template.GraphControl.zgcGraph.GraphPane.XAxis.Type = ZedGraph.AxisType.Text;
            m_Template.GraphControl.zgcGraph.GraphPane.YAxis.Type = ZedGraph.AxisType.Linear;
            m_Template.GraphControl.zgcGraph.GraphPane.YAxis.MaxAuto = true;
            m_Template.GraphControl.zgcGraph.GraphPane.XAxis.StepAuto = true;
            m_Template.GraphControl.zgcGraph.GraphPane.XAxis.MaxAuto = true;
            // Graph type 6 fixes the Y scale at 0 to 100 and turns off auto-scaling.
            if (iGraphType == 6)
            {
                m_Template.GraphControl.zgcGraph.GraphPane.YAxis.MaxAuto = false;
                m_Template.GraphControl.zgcGraph.GraphPane.YAxis.Min = 0;
                m_Template.GraphControl.zgcGraph.GraphPane.YAxis.Max = 100;
                m_Template.GraphControl.zgcGraph.GraphPane.YAxis.IsShowTitle = true;
            }

            // The X values are null, so points are placed by index against the text labels; each
            // call adds another curve to the same pane.
            ZedGraph.LineItem li = m_Template.GraphControl.zgcGraph.GraphPane.AddCurve(sChartTitle, null, aValues, Global.GetColorFromString(sColor), ZedGraph.SymbolType.Triangle);
        }
        
    }
}

/*
 * Holds the size, titles and ZedGraph control for one chart and turns it into PNG files.
 * StartGraph must run first: it stores size and titles and, per the render flags, builds zgcGraph,
 * which BarGraph then fills with series. EndGraph names, renders and saves the images and returns
 * the main file name. ImageFileName, ImageMapId, ImageMap and ImageUsemap read the two-entry image
 * table that EndGraph fills, and return "" for an index other than 0 or 1.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace PriviLin
{

    public class Graph
    {
        public enum GraphType
        {
            None = 0,
            Count = 1,
            Average,
            Sum,
            Min,
            Max,
            Percentage
        }

        /// <summary>
        /// Used as bit flags: Both (3) combines ZedGraph (1) and MsChart (2), and StartGraph and
        /// BarGraph test each bit with &amp;.
        /// </summary>
        public enum RenderGraph
        {
            None = 0,
            ZedGraph,
            MsChart,
            Both
        }

        /// <summary>
        /// Compared with == in EndGraph, so only ZedGraph leads to saved files.
        /// </summary>
        public enum SaveGraph
        {
            None = 0,
            ZedGraph,
            MsChart
        }

        struct ImageData
        {
            public string FileName;
            public string ImageMapId;
            public string ImageMap;
        }

        private Template m_Template;
        private int m_iWidth;
        private int m_iHeight;
        private string m_sTitle = string.Empty;
        private string m_sXAxisTitle = string.Empty;
        private string m_sYAxisTitle = string.Empty;
        /// <summary>
        /// Entry 0 describes the full-size image and entry 1 the half-size one; LargeSaveImage and
        /// SmallSaveImage read and write their file names.
        /// </summary>
        private ImageData[] m_ImageData = new ImageData[2];
        public ZedGraph.ZedGraphControl zgcGraph;

        private RenderGraph m_renderType = RenderGraph.ZedGraph;
        private SaveGraph m_saveType = SaveGraph.ZedGraph;

        public string LargeSaveImage
        {
            get 
            {
                return m_ImageData[0].FileName;
            }
            set 
            {
                m_ImageData[0].FileName = value;
            }
        }

        public string SmallSaveImage
        {
            get 
            {
                return m_ImageData[1].FileName;
            }
            set 
            {
                m_ImageData[1].FileName = value;
            }
        }

        public RenderGraph GraphRenderType
        {
            get { return m_renderType; }
            set { m_renderType = value; }
        }

        public SaveGraph GraphSaveType
        {
            get { return m_saveType; }
            set { m_saveType = value; }
        }

        public Graph(Template t)
        {
            m_Template = t;
        }

        public void StartGraph(int iWidth, int iHeight, string sTitle, string sXAxisTitle, string sYAxisTitle)
        {
            m_iWidth = iWidth;
            m_iHeight = iHeight;
            m_sTitle = sTitle;
            m_sXAxisTitle = sXAxisTitle;
            m_sYAxisTitle = sYAxisTitle;

            if ((GraphRenderType & RenderGraph.ZedGraph) != 0)
            {
                StartZedGraph();
            }
            if ((GraphRenderType & RenderGraph.MsChart) != 0)
            {
                // This is a static switch, so with the MsChart flag set, group labels keep their
                // full length in all later Counter calls.
                Counter.TruncateText = false;
                StartMsChart();
            }
        }

        private void StartZedGraph()
        {
            zgcGraph = new ZedGraph.ZedGraphControl();

            zgcGraph.Width = m_iWidth;
            zgcGraph.Height = m_iHeight;
            zgcGraph.GraphPane.XAxis.Title.Text = m_sXAxisTitle;
            zgcGraph.GraphPane.YAxis.Title.Text = m_sYAxisTitle;
            zgcGraph.GraphPane.Title.Text = m_sTitle;

            zgcGraph.GraphPane.XAxis.Title.FontSpec.Family = "Tahoma";
            zgcGraph.GraphPane.XAxis.Scale.FontSpec.Family = "Tahoma";
            zgcGraph.GraphPane.XAxis.Scale.FontSpec.Size = 9; //9pt font size

            zgcGraph.GraphPane.YAxis.Scale.FontSpec.Family = "Tahoma";
            zgcGraph.GraphPane.YAxis.Title.FontSpec.Family = "Tahoma";
            zgcGraph.GraphPane.YAxis.Scale.FontSpec.Size = 9; //9pt font size
        }

        private void StartMsChart()
        {
        }

        public string EndGraph()
        {
            try
            {
                // Both names share one GUID with braces and dashes removed, plus "-" and the size.
                // 600 by 400 gives "<guid>-600x400.png" and "<guid>-300x200.png"; halving rounds
                // down, so 601 wide gives 300.
                string sImageName = Guid.NewGuid().ToString().Replace("{", string.Empty).Replace("}", string.Empty);
                sImageName = sImageName.Replace("-", string.Empty) + "-";
                int iSmallWidth = m_iWidth / 2;
                int iSmallHeight = m_iHeight / 2;
                m_ImageData[0].FileName = sImageName + m_iWidth.ToString() + "x" + m_iHeight.ToString() + ".png";
                m_ImageData[1].FileName = sImageName + iSmallWidth.ToString() + "x" + iSmallHeight.ToString() + ".png";
                for (int i = 0; i < 2; i++)
                {
                    m_ImageData[i].ImageMapId = string.Empty;
                    m_ImageData[i].ImageMap = string.Empty;
                }
                sImageName = Path.Combine(m_Template.OutputDir, m_ImageData[0].FileName);

                if (GraphSaveType == SaveGraph.ZedGraph)
                {
                    // AxisChange recomputes axis ranges from the added series before each render,
                    // and the second render scales the control by 0.5 first. Both need the
                    // zgcGraph created in StartGraph.
                    zgcGraph.AxisChange();
                    zgcGraph.GetImage().Save(sImageName, System.Drawing.Imaging.ImageFormat.Png);
                    if (!m_Template.GenerateSingleImage)
                    {
                        sImageName = Path.Combine(m_Template.OutputDir, m_ImageData[1].FileName);
                        zgcGraph.Scale(0.5F, 0.5F);
                        zgcGraph.AxisChange();
                        zgcGraph.GetImage().Save(sImageName, System.Drawing.Imaging.ImageFormat.Png);
                    }
                }
                // Extensions are dropped only after saving, so the files on disk keep ".png" while
                // the stored and returned names do not.
                if (m_Template.RemoveFileNameExtension)
                {
                    m_ImageData[0].FileName = Path.GetFileNameWithoutExtension(m_ImageData[0].FileName);
                    m_ImageData[1].FileName = Path.GetFileNameWithoutExtension(m_ImageData[1].FileName);
                }
                return m_ImageData[0].FileName;
            }
            catch (Exception exc)
            {
                // Any error while naming, rendering or saving is traced and turns into an empty
                // return value.
                Trace.Write(exc);
            }
            return string.Empty;
        }

        public string ImageFileName(int iImage)
        {
            try
            {
                return m_ImageData[iImage].FileName;
            }
            catch (Exception exc)
            {
                Trace.Write(exc);
            }
            return string.Empty;
        }

        public string ImageMapId(int iImage)
        {
            try
            {
                if (m_ImageData[iImage].ImageMapId != null && m_ImageData[iImage].ImageMapId.Length > 0)
                {
                    return m_ImageData[iImage].ImageMapId;
                }
            }
            catch (Exception exc)
            {
                Trace.Write(exc);
            }
            return string.Empty;
        }

        public string ImageMap(int iImage)
        {
            try
            {
                if (m_ImageData[iImage].ImageMap != null && m_ImageData[iImage].ImageMap.Length > 0)
                {
                    // Escaped with "!#!" in place of "&", so "<" in the map becomes "!#!lt;".
                    return Global.XmlEncode(m_ImageData[iImage].ImageMap, "!#!");
                }
            }
            catch (Exception exc)
            {
                Trace.Write(exc);
            }
            return string.Empty;
        }

        public string ImageUsemap(int iImage)
        {
            try
            {
                if (m_ImageData[iImage].ImageMapId != null && m_ImageData[iImage].ImageMapId.Length > 0)
                {
                    // The "#" prefix makes the id usable as an HTML usemap reference, and an empty
                    // id gives "".
                    return "#" + m_ImageData[iImage].ImageMapId;
                }
                return string.Empty;
            }
            catch (Exception exc)
            {
                Trace.Write(exc);
            }
            return string.Empty;
        }

        internal void MsChartFormatXYAxis()
        {
        }
    }
}

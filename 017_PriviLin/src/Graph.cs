/*
 * Holds the chart size, titles and render and save settings, and creates in StartGraph the
 * ZedGraph control that BarGraph draws on. EndGraph writes that chart as two PNG files, full and
 * half size, into the template's output directory. The image accessors then supply file names and
 * image-map data to the XSL fragments built in Global. StartGraph must run before bars are added
 * and EndGraph after them, because StartGraph creates zgcGraph.
 */
using System;
using System.IO;
using System.Xml.Xsl;
using System.Xml.XPath;
using ZedGraph;

namespace PriviLin
{
    public class Graph
    {
        private Template m_Template;

        /// <summary>
        /// Index 0 holds the full-size image and index 1 the half-size one; EndGraph overwrites
        /// both names.
        /// </summary>
        public string LargeSaveImage
        {
            get { return m_ImageData[0].FileName; }
            set { m_ImageData[0].FileName = value; }
        }
        public string SmallSaveImage
        {
            get { return m_ImageData[1].FileName; }
            set { m_ImageData[1].FileName = value; }
        }

        public enum GraphType
        {
            None = 0,
            Count = 1,
            Average = 2,
            Sum = 3,
            Min = 4,
            Max = 5,
            Percentage = 6
        }
        /// <summary>
        /// Treated as flags: Both (3) is ZedGraph | MsChart, and callers test bits with &amp;.
        /// </summary>
        public enum RenderGraph
        {
            None = 0,
            ZedGraph = 1,
            MsChart = 2,
            Both = 3
        }
        /// <summary>
        /// Used as a single choice in EndGraph's switch, not as flags.
        /// </summary>
        public enum SaveGraph
        {
            None = 0,
            ZedGraph = 1,
            MsChart = 2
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

        private int m_iWidth = 0;
        private int m_iHeight = 0;
        private string m_sTitle = string.Empty;
        private string m_sXAxisTitle = string.Empty;
        private string m_sYAxisTitle = string.Empty;

        //struct ImageData contains the data required for the
        //graph and the corresponding image map.
        private struct ImageData
        {
            public string FileName;
            public string ImageMapId;
            public string ImageMap;
        }
        private ImageData[] m_ImageData = new ImageData[2];

        /// <summary>
        /// Null until StartGraph runs with the ZedGraph render flag; BarGraph draws on it directly.
        /// </summary>
        public ZedGraphControl zgcGraph = null;
        private RenderGraph m_renderType = RenderGraph.ZedGraph;
        private SaveGraph m_saveType = SaveGraph.ZedGraph;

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

            if ((GraphRenderType & Graph.RenderGraph.ZedGraph) != 0)
                StartZedGraph();
            if ((GraphRenderType & Graph.RenderGraph.MsChart) != 0)
            {
                // Counter.TruncateText is static, so this turns label shortening off for every
                // later count in the process.
                Counter.TruncateText = false;
                StartMsChart();
            }
        }

        private void StartZedGraph()
        {
            zgcGraph = new ZedGraphControl();
            zgcGraph.Width = m_iWidth;
            zgcGraph.Height = m_iHeight;
            zgcGraph.GraphPane.XAxis.Title = m_sXAxisTitle;
            zgcGraph.GraphPane.YAxis.Title = m_sYAxisTitle;
            zgcGraph.GraphPane.Title = m_sTitle;
            zgcGraph.GraphPane.XAxis.TitleFontSpec.Family = "Tahoma";
            zgcGraph.GraphPane.XAxis.ScaleFontSpec.Family = "Tahoma";
            zgcGraph.GraphPane.XAxis.ScaleFontSpec.Size = 9;
            zgcGraph.GraphPane.YAxis.ScaleFontSpec.Family = "Tahoma";
            zgcGraph.GraphPane.YAxis.TitleFontSpec.Family = "Tahoma";
            zgcGraph.GraphPane.YAxis.ScaleFontSpec.Size = 9;
        }

        private void StartMsChart()
        {
        }

        public string EndGraph()
        {
            try
            {
                // A new Guid in its default form has no braces; removing hyphens leaves 32 hex
                // digits, and a trailing "-" separates them from the size. An 800x600 chart thus
                // saves as digits-800x600.png and digits-400x300.png, and integer halving turns a
                // width of 801 into 400.
                string sSaveImage = Guid.NewGuid().ToString().Replace("{", string.Empty).Replace("}", string.Empty);
                sSaveImage = sSaveImage.Replace("-", string.Empty) + "-";
                int iSmallWidth = m_iWidth / 2;
                int iSmallHeight = m_iHeight / 2;
                m_ImageData[0].FileName = sSaveImage + m_iWidth + "x" + m_iHeight + ".png";
                m_ImageData[1].FileName = sSaveImage + iSmallWidth + "x" + iSmallHeight + ".png";
                //Initialize the (optional) image map data.
                for (int i = 0; i < 2; i++)
                {
                    // Map data is reset here on every call, so the map accessors return empty
                    // strings for these images until it is filled in.
                    m_ImageData[i].ImageMapId = string.Empty;
                    m_ImageData[i].ImageMap = string.Empty;
                }

                sSaveImage = Path.Combine(m_Template.OutputDir, m_ImageData[0].FileName);
                switch (GraphSaveType)
                {
                    case SaveGraph.ZedGraph:
                        // AxisChange recomputes the scales from the current data before each
                        // render.
                        zgcGraph.AxisChange();
                        zgcGraph.Image.Save(sSaveImage, System.Drawing.Imaging.ImageFormat.Png);
                        sSaveImage = Path.Combine(m_Template.OutputDir, m_ImageData[1].FileName);
                        // Control.Scale halves the control's size, so the second save renders at
                        // half size, and the control stays scaled afterwards.
                        zgcGraph.Scale(0.5F, 0.5F);
                        zgcGraph.AxisChange();
                        zgcGraph.Image.Save(sSaveImage, System.Drawing.Imaging.ImageFormat.Png);
                        break;
                    case SaveGraph.MsChart:
                        break;

                }
                // Only the large file name is returned; any failure, such as a null control, is
                // traced and gives an empty string.
                return (m_ImageData[0].FileName);

            }
            catch (Exception Ex)
            {
                System.Diagnostics.Trace.Write(Ex);
            }
            return (string.Empty);
        }
        /// <summary>
        /// An index other than 0 or 1 throws inside the try and yields an empty string, as in the
        /// other accessors.
        /// </summary>
        public string ImageFileName(int iImage)
        {
            try
            {
                return (m_ImageData[iImage].FileName);
            }
            catch (Exception Ex)
            {
                System.Diagnostics.Trace.Write(Ex);
            }
            return (string.Empty);
        }
        public string ImageMapId(int iImage)
        {
            try
            {
                if (m_ImageData[iImage].ImageMapId != null && m_ImageData[iImage].ImageMapId.Length > 0)
                    return (m_ImageData[iImage].ImageMapId);
            }
            catch (Exception Ex)
            {
                System.Diagnostics.Trace.Write(Ex);
            }
            return (string.Empty);
        }

        public string ImageMap(int iImage)
        {
            try
            {
                // Encoded with "!#!" instead of "&" as the entity prefix; Global.XmlDecode with
                // the same prefix reverses it.
                if (m_ImageData[iImage].ImageMap != null && m_ImageData[iImage].ImageMap.Length > 0)
                    return (Global.XmlEncode(m_ImageData[iImage].ImageMap, "!#!"));
            }
            catch (Exception Ex)
            {
                System.Diagnostics.Trace.Write(Ex);
            }
            return (string.Empty);
        }

        public string ImageUsemap(int iImage)
        {
            try
            {
                // A usemap value names its map as a fragment, hence the leading "#".
                if (m_ImageData[iImage].ImageMapId != null && m_ImageData[iImage].ImageMapId.Length > 0)
                    return (string.Format("#{0}", m_ImageData[iImage].ImageMapId));
            }
            catch (Exception Ex)
            {
                System.Diagnostics.Trace.Write(Ex);
            }
            return (string.Empty);
        }

        internal void MsChartFormatXYAxis()
        {
        }
    }
}

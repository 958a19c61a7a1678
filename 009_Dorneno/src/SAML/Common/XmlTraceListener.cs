/*
 * A TraceListener that appends each finished line to a daily XML file under one lock, so
 * concurrent writers do not interleave. Write only buffers text; WriteLine joins the buffer with
 * its message, escapes it and appends one element to the file named by the current local date;
 * Flush emits any leftover buffer as an element of its own. The file is opened and closed for each
 * element, so no handle is held between writes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security;
using System.Text;

namespace Dorneno.SAML.Common
{
    /// <summary>
    /// Writes trace output as XML elements, one per message, to the file
    /// &lt;path&gt;/&lt;appName&gt;_yyyyMMdd.xml (a new file every day):
    /// &lt;trace time="…" app="…" category="…"&gt;message&lt;/trace&gt;. Text written with Write is
    /// kept until the next WriteLine.
    /// </summary>
    public class XmlTraceListener : TraceListener
    {
        private readonly string m_sAppName;
        private readonly string m_sPath;
        /// <summary>
        /// Text from Write calls not yet ended by a WriteLine; shared between threads and touched
        /// only inside m_oLock.
        /// </summary>
        private readonly StringBuilder m_sbPending = new StringBuilder();
        private readonly object m_oLock = new object();

        public XmlTraceListener(string sAppName, string sPath)
            : base(sAppName)
        {
            m_sAppName = sAppName;
            m_sPath = sPath;
        }

        public override void Write(string sMessage)
        {
            lock (m_oLock)
            {
                m_sbPending.Append(sMessage);
            }
        }

        public override void WriteLine(string sMessage)
        {
            WriteLine(sMessage, null);
        }

        public override void WriteLine(string sMessage, string sCategory)
        {
            lock (m_oLock)
            {
                string sText = m_sbPending.ToString() + sMessage;
                m_sbPending.Length = 0;
                // The clock is read once, so the file name and the time attribute agree even at
                // midnight.
                DateTime dtNow = DateTime.Now;
                string sFile = Path.Combine(m_sPath, m_sAppName + "_" + dtNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".xml");
                string sElement = string.Format("<trace time=\"{0}\" app=\"{1}\"{2}>{3}</trace>{4}",
                    dtNow.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture),
                    SecurityElement.Escape(m_sAppName),
                    string.IsNullOrEmpty(sCategory) ? "" : " category=\"" + SecurityElement.Escape(sCategory) + "\"",
                    SecurityElement.Escape(sText),
                    Environment.NewLine);
                // Creates the day's file on its first element; the directory in m_sPath must
                // already exist, or this throws.
                File.AppendAllText(sFile, sElement, Encoding.UTF8);
            }
        }

        public override void Flush()
        {
            lock (m_oLock)
            {
                if (m_sbPending.Length > 0)
                {
                    // Monitor locks are re-entrant, so this call can take m_oLock again while
                    // Flush holds it.
                    WriteLine(string.Empty);
                }
            }
        }
    }
}

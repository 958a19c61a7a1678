using System;
using System.Diagnostics;

namespace Dorneno.Shared
{
    /// <summary>
    /// A named trace source for warnings and errors.
    /// </summary>
    public interface ITracer
    {
        void Warn(string sFormat, params object[] args);
        void Error(string sFormat, params object[] args);
    }

    /// <summary>
    /// Makes tracers that write to System.Diagnostics.Trace, each line prefixed with the tracer's name.
    /// </summary>
    public static class Tracer
    {
        public static ITracer Create(string sName)
        {
            return new TraceTracer(sName);
        }

        private sealed class TraceTracer : ITracer
        {
            private readonly string m_sName;

            public TraceTracer(string sName)
            {
                m_sName = sName;
            }

            public void Warn(string sFormat, params object[] args)
            {
                Trace.TraceWarning("{0}: {1}", m_sName, string.Format(sFormat, args));
            }

            public void Error(string sFormat, params object[] args)
            {
                Trace.TraceError("{0}: {1}", m_sName, string.Format(sFormat, args));
            }
        }
    }
}

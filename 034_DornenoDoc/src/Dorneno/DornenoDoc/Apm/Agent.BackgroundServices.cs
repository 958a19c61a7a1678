using System.Diagnostics;

namespace Dorneno.DornenoDoc.Apm
{
	/// <summary>
	/// The application-performance agent of a program. No APM server is part of this code base:
	/// the agent only traces that the program started and flushed.
	/// </summary>
	public static partial class Agent
	{
		private static bool s_bInitialized = false;

		public static void InitAgentForStandaloneApplication()
		{
			s_bInitialized = true;
			Trace.WriteLine("APM agent: no APM server configured; measurements are not sent.");
		}

		public static void Flush()
		{
			if (s_bInitialized)
				Trace.WriteLine("APM agent flushed.");
		}
	}
}

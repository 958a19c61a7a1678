using System.Diagnostics;
using Dorneno.DornenoDoc;

namespace Dorneno.IxviDex
{
	internal static class Program
	{
		/// <summary>
		/// With /console: the service in this console (Enter stops it); otherwise as a service
		/// (mono-service / Windows service). env=&lt;section&gt; names the section of DornenoAdmin.ini.
		/// </summary>
		private static void Main(string[] args)
		{
			IxviDexService service = new IxviDexService();
			service.CommandLineArguments = args;
			if (DornenoGlobal.RunningAsConsoleApp())
			{
				Trace.Listeners.Add(new ConsoleTraceListener());
				Trace.AutoFlush = true;
				service.OnConsoleStart(args);
			}
			else
				System.ServiceProcess.ServiceBase.Run(service);
		}
	}
}

/*
 * Starts the image processing service, first passing it the command-line arguments. It then runs
 * either directly as a console program or under the Windows service control manager.
 */
using System.ServiceProcess;
using Dorneno.ImageProcessingService;
using Dorneno.DornenoApp;
using Dorneno.DornenoDoc;
using Dorneno.DornenoImage;
using Dorneno.ServiceBase;

namespace Dorneno.ImageProcessingService
{
	internal static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
        static void Main(string[] args)
		{
			QuadeRen ImageProcessing = new QuadeRen();
            ImageProcessing.CommandLineArguments = args;
			System.ServiceProcess.ServiceBase[] ServicesToRun = new System.ServiceProcess.ServiceBase[]
			{
				ImageProcessing,
			};

            // ServiceBase.Run expects a launch by the service control manager, so console runs
            // call OnConsoleStart instead.
            if (DornenoGlobal.RunningAsConsoleApp())
                ImageProcessing.OnConsoleStart(args);
            else
                System.ServiceProcess.ServiceBase.Run(ServicesToRun);
		}
	}
}

using System.ServiceProcess;

using Dorneno.DornenoApp;
using Dorneno.DornenoDoc.Service;

namespace Dorneno.Ztc.D5SyncService {
  static class Program {

    static void Main(string[] args) {
      // Set before the service object is constructed, so plugins are suppressed from the very
      // start.
      App.InitializationFlags = App.InitFlags.SuppressPlugins;

      D5SyncService theService = new D5SyncService();
      theService.CommandLineArguments = args;

      // A console run has no service control manager, so ServiceBase.Run cannot be used and
      // startup is called directly instead.
      if (DornenoDoc.DornenoGlobal.RunningAsConsoleApp()) {
        // Make a function call to onStart instead of using the Windows execution loop (not available in console mode)
        theService.OnConsoleStart(args);
      }
      else {
        System.ServiceProcess.ServiceBase.Run(new System.ServiceProcess.ServiceBase[] { theService });
      }
    }
  }
}

/*
 * Runs as a Windows service. On start it configures log4net and asks DetectCustomer to detect and
 * register this server. Only when that returns true does it build a StartBackgroundTasks runner,
 * initialize it and start its continuous tasks; otherwise it logs an error and stops itself.
 * OnStop stops the runner only if one was created.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using log4net;
using Dorneno.HealthMonitorService.Common;

namespace Dorneno.HealthMonitor.BackgroundService
{
    public class BackgroundService : System.ServiceProcess.ServiceBase
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(BackgroundService));

        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Stays null when registration fails, which is why OnStop checks it before stopping.
        /// </summary>
        private StartBackgroundTasks _bgTasks = null;

        public BackgroundService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // Logging is configured before the first log call so that the start messages use the
            // XML configuration.
            log4net.Config.XmlConfigurator.Configure();
            _logger.InfoFormat("Service start");

            DetectCustomer detectCust = new DetectCustomer();
            // A false result means detection threw or found no products or installed components,
            // and no tasks are started then.
            if (detectCust.DetectAndRegisterCustomer())
            {
                _logger.InfoFormat("Service start on server id: {0}", Common.CommonGlobal.ServerId);

                // reset the client otherwise the webapi details will be incorrect
                WebAPIClient.Client = null;

                _bgTasks = new StartBackgroundTasks();
                _bgTasks.Initialize();

                _bgTasks.StartContinueBackgroundTasks();
            }
            else
            {
                _logger.Error("Failed registering customer or server id, stopping service");
                Stop();
            }
        }

        protected override void OnStop()
        {
            _logger.InfoFormat("Service stop");
            if (_bgTasks != null)
                _bgTasks.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "BackgroundService";
        }

        #endregion
    }
}

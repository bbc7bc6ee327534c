/*
 * Wraps a GatewayServiceController as a Windows service: the service control manager's start and
 * stop callbacks go to the controller's StartServices and StopServices, and any exception is
 * logged before it is rethrown.
 */
namespace JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService.Windows
{
    using System;
    using System.ComponentModel;
    using System.ServiceProcess;
    using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log;
    using JaldeMex.Automation.SoMachineBasic.Common.CommonHelper;
    using JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService.Hosting;
    public class GatewayWindowsService : ServiceBase
    {
        private readonly GatewayServiceController _gatewayServiceController;

        private IContainer components = null;

        public GatewayWindowsService()
        {
            this.InitializeComponent();
            // One controller is created per service object and shared by OnStart and OnStop, so
            // stopping acts on the same instance that starting used.
            this._gatewayServiceController = new GatewayServiceController();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                this._gatewayServiceController.StartServices();
            }
            catch (Exception exception)
            {
                this.LogError("Start issue {0}", exception);

                // Rethrown so ServiceBase reports the start as failed instead of treating the
                // service as running.
                throw;
            }
        }

        protected override void OnStop()
        {
            try
            {
                this._gatewayServiceController.StopServices();
            }
            catch (Exception exception)
            {
                // Stop failures are logged at info level, unlike start failures, and are still
                // rethrown.
                this.LogInfo("Stop message {0}", exception);

                throw;
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "GatewayWindowsService";
        }
    }
}

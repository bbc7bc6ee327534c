/*
 * Hosts the gateway as a Windows service. The constructor adds five service host entries to the
 * base class's ServicesHostData list, and each entry gets its own Unity container. The base-class
 * start and stop hooks and the IWindowsService OnStart and OnStop all look up the
 * FacadeGatewayService entry, resolve the facade from that entry's container, and start or stop
 * its Modbus TCP server. Pause, continue, shutdown and custom commands do nothing.
 */
using System;
using System.Linq;
using JaldeMex.Automation.SoMachineBasic.Communication.ModbusTcpServer;
using JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService.Framework;
using JaldeMex.Automation.SoMachineBasic.Services.ServicesCommon.Hosting;
using Unity;
using JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService;

namespace JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService.Hosting {
    /// <summary>
    /// Declares the service name, display name, description, event log source and automatic start
    /// mode as attribute data on the controller type.
    /// </summary>
    [WindowsService("SoMachineBasicGateway",
    DisplayName = "Machine Expert - Basic Gateway",
    Description = "Machine Expert - Basic communication gateway service.",
    EventLogSource = "MachineExpertBasicGateway",
    StartMode = System.ServiceProcess.ServiceStartMode.Automatic)]

    public class GatewayServiceController : UnityServicesHostControllerBase, IWindowsService, IDisposable {

        #region constructor

        /// <summary>
        /// Constructor that initializes the gateway service controller and registers its hosted services.
        /// </summary>
        public GatewayServiceController()
          : base("Machine Expert - Basic Gateway") {

            // Runs after the base constructor, so the host entries are already in ServicesHostData
            // before any start or stop callback searches it.
            InitializeService();
        }

        #endregion

        #region IDisposable Members

        public void Dispose() {
            Dispose(true);
            // Tells the garbage collector not to run a finalizer for this object, because Dispose
            // has already been called.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases nothing here. A derived class can override it and receives disposing as true
        /// when called from Dispose.
        /// </summary>
        protected virtual void Dispose(bool disposing) {
        }
        #endregion

        protected override void OnStartServicesOverride()
        {
                // Matches the entry that InitializeService added for FacadeGatewayService by its
                // ServiceType. If no entry matched, FirstOrDefault would give null and the next
                // line would throw.
                ServiceHostDataBase serviceHostData = this.ServicesHostData.FirstOrDefault(s => s.ServiceType == typeof(FacadeGatewayService));
                // Resolves from this entry's own container, because every entry was given a
                // separate UnityContainer and the other containers are not searched.
                var facadeGatewayService = serviceHostData.UnityContainer.Resolve<FacadeGatewayService>();

                // Starting is skipped when the container yields no instance.
                if (facadeGatewayService != null)
                {
                    facadeGatewayService.StartModbusTcpServer();
                }
        }

        /// <summary>
        /// Mirrors OnStartServicesOverride with the same lookup, but stops the Modbus TCP server
        /// instead of starting it.
        /// </summary>
        protected override void OnStopServicesOverride()
        {
                ServiceHostDataBase serviceHostData = this.ServicesHostData.FirstOrDefault(s => s.ServiceType == typeof(FacadeGatewayService));
                var facadeGatewayService = serviceHostData.UnityContainer.Resolve<FacadeGatewayService>();

                if (facadeGatewayService != null)
                {
                    facadeGatewayService.StopModbusTcpServer();
                }
        }

        #region IWindowsService Members

        /// <summary>
        /// Performs the same lookup and start as OnStartServicesOverride. The args array is not
        /// read.
        /// </summary>
        public void OnStart(string[] args )
        {
            ServiceHostDataBase serviceHostData = this.ServicesHostData.FirstOrDefault(s => s.ServiceType == typeof(FacadeGatewayService));
            var facadeGatewayService = serviceHostData.UnityContainer.Resolve<FacadeGatewayService>();

            if (facadeGatewayService != null)
            {
                facadeGatewayService.StartModbusTcpServer();
            }

        }

        /// <summary>
        /// Uses the same lookup as OnStart and stops the Modbus TCP server.
        /// </summary>
        public void OnStop()
        {
            ServiceHostDataBase serviceHostData = this.ServicesHostData.FirstOrDefault(s => s.ServiceType == typeof(FacadeGatewayService));
            var facadeGatewayService = serviceHostData.UnityContainer.Resolve<FacadeGatewayService>();

            if (facadeGatewayService != null)
            {
                facadeGatewayService.StopModbusTcpServer();
            }
        }

        public void OnPause() {}

        public void OnContinue() {}

        public void OnShutdown() {}

        public void OnCustomCommand(int command) {}

        #endregion

        #region private methods

        /// <summary>
        /// Adds five entries in a fixed order, and only the facade entry sets ServiceSubPath. Every
        /// start and stop method relies on the FacadeGatewayService entry being present in this
        /// list.
        /// </summary>
        private void InitializeService() {
            //setup the service host data with the appropriate values for the specific service
            this.ServicesHostData.Add(new ServiceHostData<FacadeGatewayService>() {
                ServiceSubPath = "FacadeGatewayService",
                UnityContainer = new UnityContainer(),
                ServiceHostConstructor = "GatewayWindowsService"
            });

            //setup the service host data with the appropriate values for the specific service
            this.ServicesHostData.Add(new ServiceHostData<LauncherDebuggerDuplex>
            {
                UnityContainer = new UnityContainer(),
                ServiceHostConstructor = "SoMachineLauncherDebugger"
            });

            this.ServicesHostData.Add(new ServiceHostData<LauncherService>
            {
                UnityContainer = new UnityContainer(),
                ServiceHostConstructor = "SoMachineLauncherService"
            });

             this.ServicesHostData.Add(new ServiceHostData<LauncherServiceDuplex>
            {
                UnityContainer = new UnityContainer(),
                ServiceHostConstructor = "SoMachineLauncherDuplex"
            });

            this.ServicesHostData.Add(new ServiceHostData<SmbServiceDuplex>
            {
                UnityContainer = new UnityContainer(),
                ServiceHostConstructor = "SoMachineBasicDuplex"
            });
        }

        #endregion
    }
}

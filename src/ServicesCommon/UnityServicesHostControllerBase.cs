namespace JaldeMex.Automation.SoMachineBasic.Services.ServicesCommon.Hosting
{
    using System;
    using System.Collections.Generic;
    using JaldeMex.Automation.SoMachineBasic.Common.CommonHelper;
    using Unity;

    /// <summary>
    /// One hosted service: its type, and the container it lives in.
    /// </summary>
    public abstract class ServiceHostDataBase
    {
        private IUnityContainer unityContainer;

        public abstract Type ServiceType { get; }

        /// <summary>
        /// The entry's own container. Setting it registers the service there as a singleton, so that
        /// every Resolve of the service from this container returns the one hosted instance.
        /// </summary>
        public IUnityContainer UnityContainer
        {
            get
            {
                return this.unityContainer;
            }

            set
            {
                this.unityContainer = value;
                this.unityContainer.RegisterSingleton(this.ServiceType);
            }
        }

        public string ServiceSubPath { get; set; }

        public string ServiceHostConstructor { get; set; }
    }

    public class ServiceHostData<T> : ServiceHostDataBase
    {
        public override Type ServiceType => typeof(T);
    }

    /// <summary>
    /// Hosts the services of ServicesHostData, each resolved from its own Unity container.
    /// </summary>
    public abstract class UnityServicesHostControllerBase
    {
        private readonly string hostName;

        protected UnityServicesHostControllerBase(string hostName)
        {
            this.hostName = hostName;
        }

        protected IList<ServiceHostDataBase> ServicesHostData { get; } = new List<ServiceHostDataBase>();

        /// <summary>
        /// Creates every entry's service from its container, then lets the derived class start its own work.
        /// </summary>
        public void StartServices()
        {
            foreach (ServiceHostDataBase serviceHostData in this.ServicesHostData)
            {
                serviceHostData.UnityContainer.Resolve(serviceHostData.ServiceType);
                this.LogInfo("{0}: {1} started ({2})", this.hostName, serviceHostData.ServiceHostConstructor, serviceHostData.ServiceSubPath);
            }

            this.OnStartServicesOverride();
        }

        public void StopServices()
        {
            this.OnStopServicesOverride();
            this.LogInfo("{0}: services stopped", this.hostName);
        }

        protected abstract void OnStartServicesOverride();

        protected abstract void OnStopServicesOverride();
    }
}

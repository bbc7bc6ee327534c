namespace JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService.Framework
{
    using System;
    using System.ServiceProcess;

    /// <summary>
    /// Names a Windows service and the settings it is installed with (see WindowsServiceInstaller).
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class WindowsServiceAttribute : Attribute
    {
        public WindowsServiceAttribute(string name)
        {
            this.Name = name;
        }

        public string Name { get; }

        public string DisplayName { get; set; }

        public string Description { get; set; }

        public string EventLogSource { get; set; }

        public ServiceStartMode StartMode { get; set; }
    }
}

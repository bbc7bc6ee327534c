/*
 * Registers the running executable with Windows as a service. It takes the name, display name,
 * description, start mode and event log source from a type's WindowsServiceAttribute. The
 * constructor builds the three child installers, and RuntimeInstall and RuntimeUnInstall wrap them
 * in a TransactedInstaller pointed at the entry assembly and run it.
 */
namespace JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService.Framework
{
    using System;
    using System.Collections;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.Reflection;
    using System.ServiceProcess;

    /// <summary>
    /// Installs the running executable as the Windows service that the WindowsServiceAttribute of a
    /// service type describes, with an event log source of its own.
    /// </summary>
    public class WindowsServiceInstaller : Installer
    {
        public WindowsServiceInstaller(Type serviceType)
        {
            WindowsServiceAttribute attribute = serviceType.GetAttribute<WindowsServiceAttribute>();
            // The service runs under the LocalSystem account.
            this.Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            this.Installers.Add(new ServiceInstaller
            {
                ServiceName = attribute.Name,
                DisplayName = attribute.DisplayName,
                Description = attribute.Description,
                StartType = attribute.StartMode
            });
            // Registers the attribute's event log source in the Application log.
            this.Installers.Add(new EventLogInstaller { Source = attribute.EventLogSource, Log = "Application" });
        }

        public static void RuntimeInstall<T>() where T : IWindowsService
        {
            using (TransactedInstaller installer = CreateTransactedInstaller(typeof(T)))
            {
                // Installs in one transaction, starting from an empty saved-state dictionary.
                installer.Install(new Hashtable());
            }
        }

        public static void RuntimeUnInstall<T>() where T : IWindowsService
        {
            using (TransactedInstaller installer = CreateTransactedInstaller(typeof(T)))
            {
                installer.Uninstall(null);
            }
        }

        private static TransactedInstaller CreateTransactedInstaller(Type serviceType)
        {
            // The assemblypath argument tells the service installer which executable the service
            // starts: the entry assembly, which is the running program.
            string assemblyPath = "/assemblypath=" + Assembly.GetEntryAssembly().Location;
            TransactedInstaller installer = new TransactedInstaller { Context = new InstallContext(null, new[] { assemblyPath }) };
            installer.Installers.Add(new WindowsServiceInstaller(serviceType));
            return installer;
        }
    }
}

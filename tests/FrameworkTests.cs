/*
 * Tests that the installer copies GatewayServiceController's WindowsServiceAttribute into its
 * service and event log installers. Also tests that loggers from LoggerManager write to NLog while
 * an NLogLoggerManager lives.
 */
namespace JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService.Tests
{
    using System.Diagnostics;
    using System.Linq;
    using System.ServiceProcess;
    using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log;
    using JaldeMex.Automation.SoMachineBasic.Common.CommonHelper;
    using JaldeMex.Automation.SoMachineBasic.Common.CommonHelper.NLogUsage;
    using JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService.Framework;
    using JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService.Hosting;
    using NLog;
    using NLog.Config;
    using NLog.Targets;
    using Xunit;

    public class FrameworkTests
    {
        [Fact]
        public void InstallerCarriesTheControllersServiceAttribute()
        {
            WindowsServiceAttribute attribute = typeof(GatewayServiceController).GetAttribute<WindowsServiceAttribute>();
            var installer = new WindowsServiceInstaller(typeof(GatewayServiceController));

            // Single also fails the test unless the installer holds exactly one service installer.
            ServiceInstaller serviceInstaller = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(attribute.Name, serviceInstaller.ServiceName);
            Assert.Equal(attribute.DisplayName, serviceInstaller.DisplayName);
            Assert.Equal(attribute.Description, serviceInstaller.Description);
            Assert.Equal(attribute.StartMode, serviceInstaller.StartType);
            Assert.Equal(attribute.EventLogSource, installer.Installers.OfType<EventLogInstaller>().Single().Source);
        }

        [Fact]
        public void MessagesReachNLogWhileTheManagerLives()
        {
            // Captures each message rendered as logger name, level and text.
            var memory = new MemoryTarget { Layout = "${logger}|${level}|${message}" };
            using (new NLogLoggerManager())
            {
                var configuration = new LoggingConfiguration();
                configuration.AddRuleForAllLevels(memory);
                // Replaces NLog's configuration within the manager's lifetime, so both messages
                // reach the memory target.
                LogManager.Configuration = configuration;

                // The arguments render as key=42 under the logger name Gateway.
                LoggerManager.Get("Gateway").LogWarn("{0}={1}", "key", 42);
                // The assertion below expects this call to log under the test class's full name.
                this.LogError("Start issue {0}", "boom");
            }

            // Checked after Dispose has shut NLog down; the memory target keeps what it captured.
            Assert.Contains("Gateway|Warn|key=42", memory.Logs);
            Assert.Contains(typeof(FrameworkTests).FullName + "|Error|Start issue boom", memory.Logs);
        }
    }
}

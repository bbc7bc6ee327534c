/*
 * Runs the gateway executable in one of three modes chosen from the command-line arguments:
 * install and start, stop and uninstall, or run as a Windows service under the service control
 * manager. Each mode first logs a banner with the assembly file version and every appSettings
 * entry, all inside a single logger-manager scope. Install and uninstall drive the named service
 * through a ServiceController with a 30 second wait, while the plain run hands a
 * GatewayWindowsService to ServiceBase.Run. Failures from any mode reach one outer handler, which
 * logs the error, writes it to the console and sets exit code 1.
 */
namespace JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService
{
    using System;
    using System.Configuration;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.ServiceProcess;
    using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log;
    using JaldeMex.Automation.SoMachineBasic.Common.CommonHelper.NLogUsage;
    using JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService.Framework;
    using JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService.Hosting;
    using JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService.Windows;
    public static class Program
    {
        /// <summary>
        /// Name the ServiceController looks up; its Status throws InvalidOperationException when no
        /// service of this name is installed, so it has to match the registered service.
        /// </summary>
        private const string GatewayServiceName = "SoMachineBasicGateway";

        public static void Main(string[] args)
        {
            // The manager is disposed only after the outer catch has run, so every log call in
            // Main happens within its lifetime.
            using (new NLogLoggerManager())
            {
                ILogger logger = LoggerManager.Get("Gateway");
                Assembly assembly = Assembly.GetExecutingAssembly();
                FileVersionInfo version = FileVersionInfo.GetVersionInfo(assembly.Location);
                string buildVersion = version.FileVersion;
                logger.LogWarn("******************************************** File version: {0} ***********************************************", buildVersion);

                // Logs each appSettings key with its value, so the log records the configuration
                // the process started with.
                foreach (string key in ConfigurationManager.AppSettings.AllKeys)
                {
                    logger.LogWarn("******************************************** {0}={1} ", key, ConfigurationManager.AppSettings[key]);
                }

                logger.LogWarn("******************************************************************************************************************");

                try
                {
                    // Matching ignores case, so "-Install" also selects this path; if both flags
                    // are given, install wins because it is tested first.
                    if (args.Contains("-install", StringComparer.InvariantCultureIgnoreCase))
                    {
                        // Runs before the ServiceController is created, so the status query below
                        // sees the service as it stands after the install step.
                        WindowsServiceInstaller.RuntimeInstall<GatewayServiceController>();
                        var serviceController = new ServiceController(GatewayServiceName);
                        try
                        {
                            // Start is attempted only from Stopped; any other state, such as an
                            // already running service, is left alone.
                            if (serviceController.Status == ServiceControllerStatus.Stopped)
                            {
                                // 30000 ms is 30 seconds; if Running is not reached by then,
                                // WaitForStatus throws a timeout exception, which lands in the
                                // catch below.
                                var timeout = TimeSpan.FromMilliseconds(30000);
                                serviceController.Start();
                                serviceController.WaitForStatus(ServiceControllerStatus.Running, timeout);
                            }
                        }
                        catch (Exception exception)
                        {
                            logger.LogError("Exception while starting Gateway Windows Service: {0}", exception.ToString());
                            EventLog.WriteEntry("Application", exception.ToString(), EventLogEntryType.Error);
                            // Rethrown after the event log entry so the outer handler also logs it
                            // and sets the exit code.
                            throw;
                        }
                        finally
                        {
                            serviceController.Dispose();
                        }
                    }
                    else if (args.Contains("-uninstall", StringComparer.InvariantCultureIgnoreCase))
                    {
                        var serviceController = new ServiceController(GatewayServiceName);
                        try
                        {
                            var stopWatch = new Stopwatch();
                            logger.LogInfo("JDT : Going to remove all instances of driver");
                            stopWatch.Start();
                            logger.LogInfo(stopWatch.ElapsedMilliseconds + " : End removing all instances of driver, time elapsed : ");

                            // When the service is already Stopped, stopping is skipped and the
                            // uninstall below runs directly.
                            if (serviceController.Status != ServiceControllerStatus.Stopped)
                            {
                                logger.LogInfo(stopWatch.ElapsedMilliseconds + " : Trying to stop service");

                                var timeout = TimeSpan.FromMilliseconds(30000);
                                serviceController.Stop();
                                logger.LogInfo(stopWatch.ElapsedMilliseconds + " : service.Stop() called");
                                serviceController.WaitForStatus(ServiceControllerStatus.Stopped, timeout);

                                logger.LogInfo(stopWatch.ElapsedMilliseconds + " : service.WaitForStatus() called");
                            }
                        }
                        catch (Exception exception)
                        {
                            logger.LogError("Exception while stopping Gateway Windows Service: {0}", exception.ToString());
                            EventLog.WriteEntry("Application", exception.ToString(), EventLogEntryType.Error);
                            // Rethrowing skips RuntimeUnInstall, so the service is uninstalled
                            // only once it has stopped or was found stopped.
                            throw;
                        }
                        finally
                        {
                            serviceController.Dispose();
                        }

                        WindowsServiceInstaller.RuntimeUnInstall<GatewayServiceController>();
                    }
                    else
                    {
                        // ServiceBase.Run blocks while the service runs and returns once it ends.
                        var servicesToRun = new ServiceBase[] { new GatewayWindowsService() };
                        ServiceBase.Run(servicesToRun);
                    }
                }
                catch (Exception exception)
                {
                    // Catches failures from all three paths, whatever this message says. Nothing
                    // is rethrown; the exit code 1 tells the caller that the run failed.
                    logger.LogError("Exception while installing Gateway Windows Service: {0}", exception.ToString());
                    ConsoleHarness.WriteToConsole(ConsoleColor.Red, "An exception occurred in Main(): {0}", exception);
                    Environment.ExitCode = 1;
                }
            }
        }
    }
}

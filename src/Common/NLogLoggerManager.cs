namespace JaldeMex.Automation.SoMachineBasic.Common.CommonHelper.NLogUsage
{
    using System;
    using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log;
    using NLog;
    using ILogger = JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log.ILogger;

    /// <summary>
    /// While it lives, the loggers that LoggerManager.Get hands out write through NLog, configured
    /// by the nlog section of the program's configuration file. Disposing it flushes NLog and shuts it down.
    /// </summary>
    public sealed class NLogLoggerManager : IDisposable
    {
        public NLogLoggerManager()
        {
            LoggerManager.Factory = name => new NLogLogger(LogManager.GetLogger(name));
        }

        public void Dispose()
        {
            LoggerManager.Factory = null;
            LogManager.Shutdown();
        }

        private sealed class NLogLogger : ILogger
        {
            private readonly Logger logger;

            public NLogLogger(Logger logger)
            {
                this.logger = logger;
            }

            public void LogInfo(string format, params object[] args) => this.logger.Info(format, args);
            public void LogWarn(string format, params object[] args) => this.logger.Warn(format, args);
            public void LogError(string format, params object[] args) => this.logger.Error(format, args);
        }
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log
{
    using System;

    /// <summary>
    /// A named logger; each message is a composite format string and its arguments.
    /// </summary>
    public interface ILogger
    {
        void LogInfo(string format, params object[] args);
        void LogWarn(string format, params object[] args);
        void LogError(string format, params object[] args);
    }

    /// <summary>
    /// Hands out loggers from the logger manager that is alive (see NLogLoggerManager); with none
    /// alive, the loggers it hands out write nothing.
    /// </summary>
    public static class LoggerManager
    {
        private static readonly ILogger SilentLogger = new NoLogger();

        internal static Func<string, ILogger> Factory { get; set; }

        public static ILogger Get(string name)
        {
            return Factory != null ? Factory(name) : SilentLogger;
        }

        private sealed class NoLogger : ILogger
        {
            public void LogInfo(string format, params object[] args) { }
            public void LogWarn(string format, params object[] args) { }
            public void LogError(string format, params object[] args) { }
        }
    }
}

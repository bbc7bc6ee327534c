/*
 * Extension methods that let any object log through LoggerManager under its runtime type's full
 * name; they write nothing unless a logger manager is alive.
 */
namespace JaldeMex.Automation.SoMachineBasic.Common.CommonHelper
{
    using JaldeMex.Automation.SoMachineBasic.Common.CommonCore.Log;

    /// <summary>
    /// Logs from any object under the name of its type.
    /// </summary>
    public static class LoggerExtensions
    {
        public static void LogInfo(this object source, string format, params object[] args)
        {
            // GetType gives the runtime type, so a base class such as
            // UnityServicesHostControllerBase logs under its derived class's name; a null source
            // throws here.
            LoggerManager.Get(source.GetType().FullName).LogInfo(format, args);
        }

        public static void LogError(this object source, string format, params object[] args)
        {
            LoggerManager.Get(source.GetType().FullName).LogError(format, args);
        }
    }
}

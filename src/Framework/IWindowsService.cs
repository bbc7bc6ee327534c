namespace JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService.Framework
{
    using System;
    /// <summary>
    /// Defines a simple Windows service contract in terms of the underlying
    /// Start/Stop/Pause/Continue model.
    /// </summary>
    public interface IWindowsService : IDisposable
    {
        void OnStart(string[] args);
        void OnStop();
        void OnPause();
        void OnContinue();
        void OnShutdown();
        /// <summary>
        /// command is the custom control code sent to the service. The Service Control Manager only
        /// accepts values from 128 to 255.
        /// </summary>
        void OnCustomCommand(int command);
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Communication.SoMachineLauncherService
{
    // The launcher services that GatewayServiceController hosts beside the facade. Nothing in the
    // gateway calls a member of theirs, so they have none.
    public class LauncherDebuggerDuplex
    {
    }

    public class LauncherService
    {
    }

    public class LauncherServiceDuplex
    {
    }

    public class SmbServiceDuplex
    {
    }
}

namespace JaldeMex.Automation.SoMachineBasic.Services.GatewayWindowsService.Framework
{
    using System;

    public static class ConsoleHarness
    {
        /// <summary>
        /// Writes a formatted line in the given colour, then restores the colour that was set before.
        /// </summary>
        public static void WriteToConsole(ConsoleColor foregroundColor, string format, params object[] formatArguments)
        {
            ConsoleColor originalColor = Console.ForegroundColor;
            Console.ForegroundColor = foregroundColor;
            Console.WriteLine(format, formatArguments);
            Console.Out.Flush();
            Console.ForegroundColor = originalColor;
        }
    }
}

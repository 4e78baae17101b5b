/*
 * STAND-IN for the control system and its device-driver host (not rebuilt here). Only the types
 * that the driver names: the console (PrintLine to standard output; SendControlSystemCommand
 * answers with the text of the CRESTRON_CONSOLE_REPLY setting) and the driver creation types.
 */
using System;

namespace Crestron.SimplSharp
{
    public static class CrestronConsole
    {
        public static void PrintLine(string text) { Console.WriteLine(text); }

        public static bool SendControlSystemCommand(string command, ref string reply)
        {
            reply = Environment.GetEnvironmentVariable("CRESTRON_CONSOLE_REPLY") ?? string.Empty;
            return reply.Length > 0;
        }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public class DriverControllerCreationArgs { }

    public class DriverImplementationResources { }

    public class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction { Validate, Apply }
    }
}

namespace Crestron.DeviceDrivers.EntityModel
{
    internal static class Namespace { }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    internal static class Namespace { }
}

/*
 * Reports the client platform as "MAC" on macOS and "WIN" on any other system.
 */
using System;

namespace Melvalin.Avalonia.Services
{
    internal static class ClientEnvironmentService
    {
        public static string GetClientOperatingSystem()
        {
            if (OperatingSystem.IsMacOS())
                return "MAC";

            return "WIN";
        }
    }
}

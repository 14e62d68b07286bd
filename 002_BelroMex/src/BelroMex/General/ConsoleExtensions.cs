/*
 * Opens a console window for the process by calling the Windows AllocConsole function, ignoring
 * its result.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace BelroMex.General
{
    public static class ConsoleExtensions
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        extern static bool AllocConsole();

        public static void CreateConsole()
        {
            AllocConsole();
        }
    }
}

/*
 * Reports at runtime whether the current operating system is Windows.
 */
using System.Runtime.InteropServices;

namespace AnimusLauncher
{
    internal static class PlatformHelper
    {
        /// <summary>
        /// Re-checked on every access; the result is not cached.
        /// </summary>
        public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);
    }
}

using System;
using Microsoft.Win32;

namespace BRINENIA.WPFWizard.Helpers
{
    /// <summary>
    /// Windows edition and build, read from the registry (WMI is not needed for them).
    /// </summary>
    public static class OSHelper
    {
        private const string CurrentVersionKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion";

        /// <summary>
        /// InstallationType is "Server" or "Server Core" on Windows Server, "Client" otherwise.
        /// </summary>
        public static bool IsWindowsServer()
        {
            return (Registry.GetValue(CurrentVersionKey, "InstallationType", null) as string)?.StartsWith("Server") ?? false;
        }

        public static int GetWindowsBuild()
        {
            return int.TryParse(Registry.GetValue(CurrentVersionKey, "CurrentBuildNumber", null) as string, out var build)
                ? build
                : Environment.OSVersion.Version.Build;
        }
    }
}

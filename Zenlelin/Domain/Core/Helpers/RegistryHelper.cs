using System.Diagnostics;
using Microsoft.Win32;
using Zenlelin.Domain.Core.Constants.Desktop;

namespace Zenlelin.Domain.Core.Helpers
{
    public static class RegistryHelper
    {
        /// <summary>
        /// The file version of the desktop client whose path the service keeps under HKLM; empty when no path is kept.
        /// </summary>
        public static string GetClientVersion()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(DesktopConstants.ClientRegistryKey))
            {
                var path = key?.GetValue(DesktopConstants.ClientPathRegistryValueName) as string;
                return path == null ? string.Empty : FileVersionInfo.GetVersionInfo(path).FileVersion;
            }
        }
    }
}

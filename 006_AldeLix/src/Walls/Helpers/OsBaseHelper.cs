/*
 * Detects the OSBase driver and its version. Both methods open the driver's key under
 * HKEY_LOCAL_MACHINE afresh on every call and dispose it.
 */
using AldeLix.Walls.Constants;
using Microsoft.Win32;
using Zenlelin.Common.Domain.Enums.Walls;

namespace AldeLix.Walls.Helpers
{
    /// <summary>
    /// Whether the OSBase driver is installed (its registry key exists) and which version it is.
    /// </summary>
    public static class OsBaseHelper
    {
        public static bool CheckIsAppInstalled()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(OsBaseConstants.BaseRegistryKey))
            {
                return key != null;
            }
        }

        public static OSBASEVersionType? GetAppVersion()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(OsBaseConstants.BaseRegistryKey))
            {
                var version = key?.GetValue("Version")?.ToString();
                if (version == null)
                {
                    return null;
                }
                // Any version starting with "2.5", such as "2.5.1", maps to Iso25, and every other
                // text, such as "2.0" or "3.1", maps to Iso20. A missing key or Version value
                // gives null.
                return version.StartsWith("2.5") ? OSBASEVersionType.Iso25 : OSBASEVersionType.Iso20;
            }
        }
    }
}

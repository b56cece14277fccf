using System;
using Microsoft.Win32;

namespace BRINENIA.WPFWizard.Helpers
{
    /// <summary>
    /// Finds installed programs in the machine's Uninstall registry keys (64- and 32-bit) by the start of
    /// their display name, since display names carry a version after the product name.
    /// </summary>
    public static class InstallationSoftwareHelper
    {
        private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

        public static bool IsApplicationInstalled(string displayName)
        {
            return FindApplication(displayName, key => key) != null;
        }

        /// <summary>
        /// DisplayVersion of the first matching program, or null when none is installed.
        /// </summary>
        public static string GetApplicationVersion(string displayName)
        {
            return FindApplication(displayName, key => key.GetValue("DisplayVersion") as string);
        }

        private static T FindApplication<T>(string displayName, Func<RegistryKey, T> read) where T : class
        {
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var uninstall = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(UninstallKey))
                {
                    if (uninstall == null)
                    {
                        continue;
                    }

                    foreach (var name in uninstall.GetSubKeyNames())
                    {
                        using (var application = uninstall.OpenSubKey(name))
                        {
                            var applicationName = application?.GetValue("DisplayName") as string;
                            if (applicationName != null && applicationName.StartsWith(displayName, StringComparison.OrdinalIgnoreCase))
                            {
                                return read(application);
                            }
                        }
                    }
                }
            }

            return null;
        }
    }
}

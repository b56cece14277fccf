/*
 * Collects local SQL Server instance names from the value names of the instance-names key in both
 * the 64-bit and 32-bit registry views. It merges them without duplicates and writes the list to
 * the bootstrapper engine log before returning it.
 */
using System.Collections.Generic;
using System.Linq;
using BRINENIA.WPFWizard.Views;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;

namespace BRINENIA.WPFWizard.Helpers
{
    /// <summary>
    /// Local SQL Server instances, as registered under "Instance Names\SQL" (64- and 32-bit views).
    /// </summary>
    public static class SqlHelper
    {
        public const string InstanceNamesKey = @"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL";

        public static List<string> LocateSqlInstances(WizardViewModel wizardViewModel)
        {
            var instances = new List<string>();
            foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view).OpenSubKey(InstanceNamesKey))
                {
                    // A view that lacks the key contributes nothing instead of failing.
                    instances.AddRange(key?.GetValueNames() ?? new string[0]);
                }
            }

            // An instance registered in both views appears only once.
            instances = instances.Distinct().ToList();
            wizardViewModel.Bootstrapper.Engine.Log(LogLevel.Standard, "Local SQL Server instances: " + string.Join(", ", instances));
            return instances;
        }
    }
}

/*
 * On a 64-bit OS, removes the first path containing "x86" from a launcher whose executable matches
 * the IE name constant. It returns the same instance, changed in place.
 */
using Zenlelin.Domain.Core.Entities;
using Zenlelin.Common.Domain.Constants;
using System;
using System.Linq;

namespace AldeLix.Helpers
{
    public static class InternetExplorerHelper
    {
        public static Launcher CheckAndRemove32BitPath(Launcher launcher)
        {

            if (launcher?.Paths != null && launcher.Paths.Any() 
                                        && launcher.ExecutableName == CommonConstants.IEExecutionAppName &&
                                        Environment.Is64BitOperatingSystem)
            {

                // The match is case-sensitive, so a path with "X86" stays.
                var pathToDelete = launcher.Paths.FirstOrDefault(x => x.Path.Contains("x86"));
                launcher.Paths.Remove(pathToDelete);
            }

            return launcher;
        }
    }
}

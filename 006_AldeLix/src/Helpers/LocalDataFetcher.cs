using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Zenlelin.Domain.Core.ViewModels.LauncherViewModels;

namespace AldeLix.Helpers
{
    public static class LocalDataFetcher
    {
        /// <summary>
        /// The programs of the Start menu (the machine's and the user's), titled by their shortcut's name.
        /// </summary>
        public static IEnumerable<LocalLauncherViewModel> FindLaunchers()
        {
            return new[] { Environment.SpecialFolder.CommonStartMenu, Environment.SpecialFolder.StartMenu }
                .Select(Environment.GetFolderPath)
                .Where(folder => !string.IsNullOrEmpty(folder) && Directory.Exists(folder))
                .SelectMany(folder => Directory.EnumerateFiles(folder, "*.lnk", SearchOption.AllDirectories))
                .Select(Path.GetFileNameWithoutExtension)
                .Distinct()
                .Select(title => new LocalLauncherViewModel { LauncherTitle = title });
        }
    }
}

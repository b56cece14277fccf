using System;
using System.IO;

namespace AldeLix.DraroLio.Util
{
    public static class KnownFolders
    {
        /// <summary>
        /// The user's folder of that kind, under the user's profile.
        /// </summary>
        public static string GetPath(KnownFolder knownFolder)
        {
            var name = knownFolder == KnownFolder.SavedGames ? "Saved Games" : knownFolder.ToString();
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), name);
        }
    }
}

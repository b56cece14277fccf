/*
 * Builds the fixed playlist-data folder path under the common application data folder, and creates
 * a directory path one level at a time.
 */
using System;
using System.IO;

namespace AldeLix.DraroLio.Util
{
    public static class DirectoryHelper
    {
        public static string GetPlaylistDataFilesPath()
        {
            // Only combines the parts into a path and does not create the folders.
            var zenlelinClientFilesPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                "Bravavan Technologies", "zenlelin-client", "playlist-data");

            return zenlelinClientFilesPath;
        }
        public static void EnsurePath(string path)
        {
            // A null, empty or whitespace path throws FileNotFoundException.
            if (String.IsNullOrWhiteSpace(path))
                throw new System.IO.FileNotFoundException();

            string[] pathParts = path.Split(Path.DirectorySeparatorChar);

            if (pathParts.Length == 0)
                throw new System.IO.FileNotFoundException();

            // The first segment is taken as the root: for "C:\a\b" it starts from "C:\", then
            // creates "C:\a" and "C:\a\b" if they are missing.
            string currPath = pathParts[0] + "\\";

            for (int i = 1; i < pathParts.Length; i++)
            {
                currPath = Path.Combine(currPath, pathParts[i]);
                if (!Directory.Exists(currPath))
                    Directory.CreateDirectory(currPath);
            }
        }
    }
}

using System;
using System.IO;

namespace Zenlelin.Services.Helpers
{
    /// <summary>
    /// The file through which the desktop client is asked to change its snapshot interval for a while
    /// (a SnapshotIntervalTrigger value).
    /// </summary>
    public static class SnapshotIntervalFileHelper
    {
        public static readonly string FilePath = Path.Combine(CacheFileHelper.Folder, "snapshot-interval.txt");

        public static string ReadFile()
        {
            return File.Exists(FilePath) ? File.ReadAllText(FilePath) : string.Empty;
        }

        public static void WriteFile(string content)
        {
            Directory.CreateDirectory(CacheFileHelper.Folder);
            File.WriteAllText(FilePath, content);
        }
    }
}

using System;
using System.IO;

namespace Zenlelin.Services.Helpers
{
    /// <summary>
    /// Files of the desktop client's data folder holding a number, such as how long its snapshots stay cached.
    /// </summary>
    public static class CacheFileHelper
    {
        public static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Bravavan Technologies", "zenlelin-client");

        public static void WriteFile(string fileName, int value)
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(Path.Combine(Folder, fileName), value.ToString());
        }
    }
}

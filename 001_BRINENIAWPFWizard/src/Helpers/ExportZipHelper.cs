using System;
using System.IO;
using System.IO.Compression;

namespace BRINENIA.WPFWizard.Helpers
{
    /// <summary>
    /// Puts the setup's log files (BRINENIA*.log in the temp folder, where Burn writes them) into one zip
    /// on the desktop, to send to support.
    /// </summary>
    public static class ExportZipHelper
    {
        public static string ExportLogs()
        {
            var zipPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "BRINENIA_Logs.zip");
            File.Delete(zipPath);
            using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                foreach (var log in Directory.GetFiles(Path.GetTempPath(), "BRINENIA*.log"))
                {
                    zip.CreateEntryFromFile(log, Path.GetFileName(log));
                }
            }

            return zipPath;
        }
    }
}

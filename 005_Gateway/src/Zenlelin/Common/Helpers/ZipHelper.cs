using System;
using System.IO;
using System.IO.Compression;

namespace Zenlelin.Common.Helpers
{
    /// <summary>
    /// Zip archives.
    /// </summary>
    public static class ZipHelper
    {
        /// <summary>
        /// Extracts the archive into the directory; false when the archive is missing or cannot be extracted.
        /// </summary>
        public static bool TryExtractArchive(string destinationDirectory, string archivePath)
        {
            try
            {
                ZipFile.ExtractToDirectory(archivePath, destinationDirectory);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}

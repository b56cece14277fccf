using System;
using System.IO;
using System.Web;

namespace Zenlelin.Services.Helpers
{
    /// <summary>
    /// The site's Files folder, where the media library, the client installers and the APKs are kept.
    /// </summary>
    public static class SiteFilesHelper
    {
        public static string Folder => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Files");

        public static string PathOf(string fileName) => Path.Combine(Folder, Path.GetFileName(fileName));

        /// <summary>
        /// The file at the path, or null when there is none.
        /// </summary>
        public static Stream OpenIfExists(string path) => path != null && File.Exists(path) ? File.OpenRead(path) : null;

        /// <summary>
        /// Keeps the request's first uploaded file in the folder under the name given (its own without one) and
        /// returns that name; null when the request holds no file.
        /// </summary>
        public static string SaveUpload(string fileName = null)
        {
            var files = HttpContext.Current?.Request.Files;
            if (files == null || files.Count == 0)
            {
                return null;
            }

            fileName = Path.GetFileName(fileName ?? files[0].FileName);
            Directory.CreateDirectory(Folder);
            files[0].SaveAs(PathOf(fileName));
            return fileName;
        }
    }
}

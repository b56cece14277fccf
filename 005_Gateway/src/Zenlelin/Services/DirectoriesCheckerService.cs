using System;
using System.IO;
using System.Web.Hosting;
using Zenlelin.Services.Interfaces;

namespace Zenlelin.Services
{
    /// <summary>
    /// Creates the site's folders that the server writes to (Files for the media library, Content for the Android
    /// code file) when they are missing.
    /// </summary>
    public class DirectoriesCheckerService : IDirectoriesCheckerService
    {
        private static readonly string[] Directories = { "Files", "Content" };

        public DirectoriesCheckerService()
        {
            var root = HostingEnvironment.ApplicationPhysicalPath ?? AppDomain.CurrentDomain.BaseDirectory;
            foreach (var directory in Directories)
            {
                Directory.CreateDirectory(Path.Combine(root, directory));
            }
        }
    }
}

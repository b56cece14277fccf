using System;

namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// A media file of the library: stored under the site's Files folder, or in a shared directory.
    /// </summary>
    public class File
    {
        public string Id { get; set; }

        public string UserId { get; set; }

        public bool IsActive { get; set; }

        public string Title { get; set; }

        public string FileName { get; set; }

        public string SharedDirectoryPath { get; set; }

        public double Size { get; set; }

        public TimeSpan? Duration { get; set; }

        public DateTime DateCreated { get; set; }
    }
}

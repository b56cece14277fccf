using System.Collections.Generic;

namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// An application that playlists start on a machine.
    /// </summary>
    public class Launcher
    {
        public int Id { get; set; }

        public string Title { get; set; }

        public string ExecutableName { get; set; }

        /// <summary>
        /// The media library's file shown for the launcher; none for the default image.
        /// </summary>
        public string ImageFileId { get; set; }

        public List<LauncherPath> Paths { get; set; } = new List<LauncherPath>();
    }
}

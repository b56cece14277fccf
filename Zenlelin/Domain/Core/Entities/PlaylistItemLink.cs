using System;
using System.Collections.Generic;

namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// A page address or a library file shown by a playlist item.
    /// </summary>
    public class PlaylistItemLink
    {
        public int Id { get; set; }

        public string Link { get; set; }

        public bool IsFile { get; set; }

        public string FileId { get; set; }

        public PlaylistFile File { get; set; }

        public int ZoomLevel { get; set; }

        public TimeSpan? Duration { get; set; }

        public TimeSpan? RefreshInterval { get; set; }

        public List<string> InnerItemLinks { get; set; }

        public TimeSpan? InnerItemDuration { get; set; }
    }
}

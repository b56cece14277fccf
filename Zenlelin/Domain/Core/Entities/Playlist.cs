using System.Collections.Generic;

namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// An ordered list of items played on a screen.
    /// </summary>
    public class Playlist
    {
        public int Id { get; set; }

        public string PlaylistTitle { get; set; }

        public bool IsRepeated { get; set; }

        public int? PdfPlaylistId { get; set; }

        public List<PlaylistItem> PlaylistItems { get; set; } = new List<PlaylistItem>();
    }
}

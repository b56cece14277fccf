using System.Collections.Generic;

namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// One item of a playlist: its links (files or pages), with an optional news ticker and borders.
    /// </summary>
    public class PlaylistItem
    {
        public int Id { get; set; }

        public List<PlaylistItemLink> PlaylistItemLinks { get; set; } = new List<PlaylistItemLink>();

        public RssTickerSettings RssConfigs { get; set; }

        public BordersSettings BordersSettings { get; set; }
    }
}

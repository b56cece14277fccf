/*
 * Carries a new playlist's title, whether it repeats, an optional PdfPlaylistId and its items; the
 * item list starts empty rather than null.
 */
using System.Collections.Generic;
using Zenlelin.Domain.Core.Entities;

namespace Zenlelin.Domain.Core.ViewModels.PlaylistViewModels
{
    /// <summary>
    /// A new playlist.
    /// </summary>
    public class CreatePlaylistViewModel
    {
        public string PlaylistTitle { get; set; }

        public bool IsRepeated { get; set; }

        public int? PdfPlaylistId { get; set; }

        public List<PlaylistItem> PlaylistItems { get; set; } = new List<PlaylistItem>();
    }
}

using System;
using System.Collections.Generic;

namespace Zenlelin.Domain.Core.ViewModels.PlaylistViewModels.PlaylistItemViewModels.PlaylistItemLinkViewModel
{
    /// <summary>
    /// A link handed to the browser player (SelraRen) in its start argument.
    /// </summary>
    public class ItemLinkViewModel
    {
        public string Link { get; set; }

        public int ZoomLevel { get; set; }

        public TimeSpan? Duration { get; set; }

        public TimeSpan? RefreshInterval { get; set; }

        public List<string> InnerItemLinks { get; set; }

        public TimeSpan? InnerItemDuration { get; set; }
    }
}

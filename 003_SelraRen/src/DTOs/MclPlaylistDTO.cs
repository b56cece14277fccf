/*
 * Carries a playlist to the program: its links, a file name, flags for incognito, mute and
 * stretched content, the split layout, borders and RSS ticker settings.
 */
namespace SelraRen.DTOs
{
    using SelraRen.Enums;
    using SelraRen.Models;
    using System.Collections.Generic;

    public class MclPlaylistDTO
    {
        public List<ItemLink> Links { get; set; }
        public string File { get; set; }
        public bool IsIncognitoMode { get; set; }
        public bool IsMuted { get; set; }
        public bool IsContentStretched { get; set; }
        public LayoutSplitViewType LayoutSplitViewType { get; set; }
        public BordersSettings Borders { get; set; }
        public RssTickerSettings RssConfigs { get; set; }
    }
}

using System;
using System.IO;
using System.Linq;
using AldeLix.DraroLio.Info_classes;
using Zenlelin.Domain.Core.Entities;

namespace AldeLix.DraroLio.Util
{
    /// <summary>
    /// Turns a playlist item into the application that shows it on a screen: the browser player (SelraRen.exe,
    /// beside the client) with the item's links, library files taken from the playlist data folder.
    /// </summary>
    public static class NativizeApp
    {
        public static readonly string SelraRenPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SelraRen.exe");

        private static readonly TimeSpan DefaultDuration = TimeSpan.FromMinutes(1);

        public static ApplicationInfo Nativize(PlaylistItem item, ScreenInfo screen)
        {
            if (item?.PlaylistItemLinks == null || !item.PlaylistItemLinks.Any())
            {
                return null;
            }
            var folder = DirectoryHelper.GetPlaylistDataFilesPath();
            var duration = item.PlaylistItemLinks.Aggregate(TimeSpan.Zero, (sum, link) => sum + (link.Duration ?? TimeSpan.Zero));
            return new ApplicationInfo
            {
                ID = item.Id,
                FullPath = SelraRenPath,
                Parameters = item.PlaylistItemLinks.Select(link => link.File != null ? Path.Combine(folder, link.File.FileName) : link.Link).ToList(),
                ScreenID = screen.ScreenID,
                Title = item.PlaylistItemLinks.First().File?.FileName ?? item.PlaylistItemLinks.First().Link,
                TimeDuration = duration > TimeSpan.Zero ? duration : DefaultDuration,
                PositionInPlaylist = screen.AssignedPlaylist?.PlaylistItems?.IndexOf(item) ?? 0,
                PlaylistItemLinks = item.PlaylistItemLinks,
                RssConfigs = item.RssConfigs,
                BordersSettings = item.BordersSettings,
                SkipIfNoInternet = item.PlaylistItemLinks.All(link => link.File == null)
            };
        }
    }
}

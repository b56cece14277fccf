namespace Zenlelin.Domain.Core.Entities
{
    /// <summary>
    /// The news ticker shown under a playlist item: a feed address, a file of lines, or plain text.
    /// </summary>
    public class RssTickerSettings
    {
        public string Url { get; set; }

        public string FileId { get; set; }

        public PlaylistFile File { get; set; }

        public int TextSize { get; set; }

        public int ScrollSpeed { get; set; }

        public string TextColor { get; set; }

        public string BackgroundColor { get; set; }

        public int MaxAge { get; set; }

        public bool IncludeTitle { get; set; }

        public bool IncludeContent { get; set; }

        public int ScrollDirection { get; set; }
    }
}

/*
 * Holds the RSS ticker's source (a URL or a file), text styling, scroll behaviour, item age limit,
 * title and content choices, and clock options, with value equality over all of them.
 */
namespace SelraRen.Models
{
    public class RssTickerSettings
    {
        public string Url { get; set; }
        public int TextSize { get; set; }
        public int ScrollSpeed { get; set; }
        public string TextColor { get; set; }
        public string BackgroundColor { get; set; }
        public Enums.MaxAge MaxAge { get; set; }
        public bool IncludeTitle { get; set; }
        public bool IncludeContent { get; set; }
        public Enums.ScrollDirection ScrollDirection { get; set; }
        public bool ShowSeconds { get; set; }
        public Enums.ClockFormat ClockFormat { get; set; }
        public Enums.ClockPosition ClockPosition { get; set; }
        public File File { get; set; }

        public override bool Equals(object obj)
        {
            // Null or any other type is never equal.
            if (obj == null || (obj != null && !(obj is RssTickerSettings)))
            {
                return false;
            }

            var settings = (RssTickerSettings)obj;

            // Every property takes part. File is matched by FileName with null-safe access, so two
            // null Files are equal, and a null File also equals one whose FileName is null.
            return
                Url == settings.Url &&
                File?.FileName == settings.File?.FileName &&
                TextSize == settings.TextSize &&
                ScrollSpeed == settings.ScrollSpeed &&
                TextColor == settings.TextColor &&
                BackgroundColor == settings.BackgroundColor &&
                MaxAge == settings.MaxAge &&
                IncludeTitle == settings.IncludeTitle &&
                IncludeContent == settings.IncludeContent &&
                ScrollDirection == settings.ScrollDirection &&
                ShowSeconds == settings.ShowSeconds &&
                ClockFormat == settings.ClockFormat &&
                ClockPosition == settings.ClockPosition;
        }

        /// <summary>
        /// Hashes the ToString() result; this class does not override ToString, so it returns the
        /// type name and all instances share one hash, which stays consistent with Equals.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
    }
}

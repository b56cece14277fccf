/*
 * Checks RssItem's ticker text for an RSS file, plain text and a missing feed, and ColorHelper's
 * parsing of CSS rgb and rgba strings. RssItem fills RssFeed without blocking, so Feed polls for
 * it before reading.
 */
using SelraRen.Enums;
using SelraRen.Helpers;
using SelraRen.Models;
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using Xunit;

namespace SelraRen.Tests
{
    // The RSS ticker's text (RssItem) and the CSS colours of borders and ticker (ColorHelper).
    public class TickerTests
    {
        /// <summary>
        /// Polls up to 250 times, 20 ms apart (about 5 seconds), until RssFeed has entries, then
        /// joins them with no separator. A feed still empty after that gives an empty string.
        /// </summary>
        private static string Feed(RssItem rss)
        {
            for (var i = 0; i < 250 && rss.RssFeed.Count == 0; i++) Thread.Sleep(20);
            return string.Concat(rss.RssFeed);
        }

        [Fact]
        public void RssFileInThePlaylistFolderGivesTitleAndContentOfItemsWithinMaxAge()
        {
            var name = Guid.NewGuid().ToString("N") + ".xml";
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.PublisherName, Constants.AgentFilesFolder, Constants.PlaylistFilesFolder);
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, name);
            // pubDate uses the RFC 1123 "r" format. One item is 2 hours old and the other 3 days,
            // so MaxAge.OneDay keeps only the first.
            System.IO.File.WriteAllText(path, $@"<?xml version=""1.0""?><rss version=""2.0""><channel><title>News</title>
<item><title>Fresh title</title><description>&lt;b&gt;Fresh&lt;/b&gt; body</description><pubDate>{DateTime.UtcNow.AddHours(-2):r}</pubDate></item>
<item><title>Old title</title><description>Old body</description><pubDate>{DateTime.UtcNow.AddDays(-3):r}</pubDate></item>
</channel></rss>");
            try
            {
                var rss = new RssItem(new RssTickerSettings { File = new Models.File { FileName = name }, IncludeTitle = true, IncludeContent = true, MaxAge = MaxAge.OneDay });

                // The expected text starts with the separator, gives title then content, and drops
                // the description's HTML tags.
                Assert.Equal(" • Fresh title • Fresh body", Feed(rss));
            }
            finally
            {
                System.IO.File.Delete(path);
            }
        }

        [Fact]
        public void PlainTextGivesOneItemALineOrSemicolon()
        {
            // Text that is not a feed splits on line breaks and semicolons into three items, with
            // tags removed, joined by " • ".
            var rss = new RssItem(new RssTickerSettings { Url = "First <i>news</i>\r\nSecond news;Third news" });

            Assert.Equal("First news • Second news • Third news", Feed(rss));
        }

        [Fact]
        public void MissingRssFileGivesTheErrorMessage()
        {
            var rss = new RssItem(new RssTickerSettings { Url = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml") });

            Assert.StartsWith("An error occured while reading RSS feed.", Feed(rss));
        }

        [Fact]
        public void CssColorStringsBecomeColors()
        {
            // Alpha 0.5 becomes 127: 0.5 × 255 = 127.5, dropped to a whole number. FromRgbString
            // rejects an rgba string with ArgumentException.
            Assert.Equal(Color.FromArgb(127, 10, 20, 30), ColorHelper.FromRgbaString("rgba(10, 20, 30, 0.5)"));
            Assert.Equal(Color.FromArgb(255, 10, 20, 30), ColorHelper.FromRgbString("rgb(10,20,30)"));
            Assert.Throws<ArgumentException>(() => ColorHelper.FromRgbString("rgba(10,20,30,1)"));
        }
    }
}

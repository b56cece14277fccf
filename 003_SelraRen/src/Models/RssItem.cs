/*
 * Builds a queue of short ticker text lines from an RSS source chosen by RssTickerSettings. The
 * constructor picks a URL or a file under the common application data folder and starts LoadFeed,
 * which runs asynchronously, so RssFeed may still be filling after construction returns. LoadFeed
 * sends feed URLs and RSS XML files through LoadFeedByXmlAsync, which filters items by age, and
 * treats other files or raw strings as plain text through LoadFeedByText. Both paths strip HTML to
 * text and cut it into 100-character chunks. Once loading ends, the queue always holds something:
 * feed text, a default message or an error text.
 */
namespace SelraRen.Models
{
    using HtmlAgilityPack;
    using log4net;
    using Microsoft.SyndicationFeed;
    using Microsoft.SyndicationFeed.Rss;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Threading.Tasks;
    using System.Xml;

    public class RssItem
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public string Title { get; set; }
        public string Description { get; set; }
        public RssTickerSettings RssTickerSettings { get; set; }
        public Queue<string> RssFeed { get; set; }

        public RssItem(RssTickerSettings rssTickerSettings)
        {
            RssTickerSettings = rssTickerSettings;
            Description = "";

            RssFeed = new Queue<string>();
            // A non-null Url wins. Otherwise the feed is the named file under
            // CommonApplicationData/PublisherName/AgentFilesFolder/PlaylistFilesFolder, and a null
            // File throws here before any loading starts.
            var rssSentUrl = rssTickerSettings.Url != null ? rssTickerSettings.Url : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Constants.PublisherName, Constants.AgentFilesFolder, Constants.PlaylistFilesFolder, rssTickerSettings.File.FileName);
            // LoadFeed is not awaited because it is async void, so the constructor returns at the
            // first await that yields, and callers may see a partly filled queue.
            LoadFeed(rssSentUrl);
        }

        /// <summary>
        /// Exceptions from every branch are caught here, because an async void method has no task
        /// to carry them back to the caller.
        /// </summary>
        private async void LoadFeed(string url)
        {
            try
            {
                if (IsLoadByXML(url))
                {
                    await LoadFeedByXmlAsync(url);
                }
                else if (Helper.IsPath(url) && !Helper.IsRssXml(url))
                {
                    // A local file that is not RSS XML is read whole and treated as text.
                    var fileContent = System.IO.File.ReadAllText(url);
                    LoadFeedByText(fileContent);
                }
                else
                {
                    // Input that is neither a URL nor a path is used as the ticker text itself.
                    LoadFeedByText(url);
                }

                // A source that yields nothing, such as a feed whose items are all older than
                // MaxAge, still shows the default message.
                if (RssFeed.Count == 0)
                {
                    RssFeed.Enqueue(Constants.EmptyRssFeedDefaultMessage);
                }
            }
            catch (Exception ex)
            {
                var error = "An error occured while reading RSS feed. Please check if url is correct... error: ";
                _logger.Error($"An error occurred: " + ex.Message);
                error += ex.Message;

                // Clear drops any chunks enqueued before the failure, so the ticker shows only the
                // error.
                RssFeed.Clear();
                RssFeed.Enqueue(error);
            }
        }

        /// <summary>
        /// Reads the feed item by item, strips the HTML from each item's title and/or description,
        /// and enqueues the text in 100-character chunks; a failing item is logged and skipped
        /// without stopping the rest.
        /// </summary>
        private async Task LoadFeedByXmlAsync(string url)
        {
            using (var reader = XmlReader.Create(url))
            {
                var settings = new XmlReaderSettings
                {
                    Async = true,
                    IgnoreWhitespace = true,
                };

                // The outer reader is wrapped with Async enabled, because XmlReader's async
                // methods, which RssFeedReader awaits, require it.
                using (var xmlReader = XmlReader.Create(reader, settings))
                {
                    var feedReader = new RssFeedReader(xmlReader);
                    // Read().Result blocks on each element instead of awaiting it; the loop ends
                    // when Read returns false at the end of the feed.
                    while (feedReader.Read().Result)
                    {
                        if (feedReader.ElementType != SyndicationElementType.Item)
                        {
                            continue;
                        }
                        else
                        {
                            try
                            {
                                ISyndicationItem item = await feedReader.ReadItem();

                                if (ItemMeetsMaxAge(item))
                                {
                                    var doc = new HtmlDocument();

                                    // The title is used when IncludeTitle is set and also when
                                    // neither flag is set, so with both flags off the ticker shows
                                    // titles only.
                                    if ((this.RssTickerSettings.IncludeTitle || (!this.RssTickerSettings.IncludeTitle && !this.RssTickerSettings.IncludeContent)) && item.Title != null)
                                    {
                                        doc.LoadHtml(" • " + item.Title);
                                    }

                                    if (this.RssTickerSettings.IncludeContent && item.Description != null)
                                    {
                                        // Reloading from OuterHtml keeps any title already loaded,
                                        // giving for example " • Title • Description"; without a
                                        // title the document is empty and only the description
                                        // follows.
                                        doc.LoadHtml(doc.DocumentNode.OuterHtml + " • " + item.Description);
                                    }

                                    // InnerText drops the tags, and newlines become spaces so that
                                    // each chunk reads as one line.
                                    var input = doc.DocumentNode.InnerText.Replace("\n", " ");
                                    var result = SplitString(input, 100);
                                    foreach (var textToAdd in result)
                                    {
                                        RssFeed.Enqueue(textToAdd);
                                    }
                                }
                            }
                            catch (Exception exc)
                            {
                                // Only this item is lost; the loop goes on to the next element.
                                _logger.Error($"Error in Load Rss Feed. Exception: {exc}");
                            }
                        }
                    }
                }
            }
        }

        private void LoadFeedByText(string input)
        {
            input = Helper.FixRssInput(input);
            HtmlDocument doc = new HtmlDocument();
            doc.LoadHtml(input);
            // Semicolons act as item separators and become bullets; for example, "a;b" gives "a •
            // b".
            var text = doc.DocumentNode.InnerText.Replace(";", " • ");
            var result = SplitString(text, 100);
            foreach (var textToAdd in result)
            {
                RssFeed.Enqueue(textToAdd);
            }
        }

        private bool ItemMeetsMaxAge(ISyndicationItem item)
        {
            // A null item is dropped, and Unlimited accepts every item without reading its dates.
            if (item == null) return false;
            if (RssTickerSettings.MaxAge == Enums.MaxAge.Unlimited) return true;

            // LastUpdated is preferred; a MinValue date means it was not set, so Published is used
            // instead.
            var itemDateTime = item.LastUpdated.DateTime != DateTime.MinValue ? item.LastUpdated : item.Published;
            // The local DateTime cutoff is converted to an offset using the local zone before
            // comparing. For example, with OneHour at 14:00 the cutoff is 13:00, so an item
            // updated at 13:30 passes and one at 12:59 is dropped.
            return itemDateTime >= MaxItemsAge(RssTickerSettings.MaxAge);
        }

        /// <summary>
        /// Returns the oldest accepted time, which is now minus the configured age; Unlimited and
        /// unknown values return now, though ItemMeetsMaxAge never calls this for Unlimited.
        /// </summary>
        private DateTime MaxItemsAge(Enums.MaxAge maxAge)
        {
            switch (maxAge)
            {
                case Enums.MaxAge.Unlimited:
                    return DateTime.Now;
                case Enums.MaxAge.TenMin:
                    return DateTime.Now.AddMinutes(-10);
                case Enums.MaxAge.ThirtyMin:
                    return DateTime.Now.AddMinutes(-30);
                case Enums.MaxAge.OneHour:
                    return DateTime.Now.AddHours(-1);
                case Enums.MaxAge.EightHours:
                    return DateTime.Now.AddHours(-8);
                case Enums.MaxAge.OneDay:
                    return DateTime.Now.AddDays(-1);
                case Enums.MaxAge.TwoDays:
                    return DateTime.Now.AddDays(-2);
                case Enums.MaxAge.ThreeDays:
                    return DateTime.Now.AddDays(-3);
                case Enums.MaxAge.FiveDays:
                    return DateTime.Now.AddDays(-5);
                case Enums.MaxAge.SevenDays:
                    return DateTime.Now.AddDays(-7);
                case Enums.MaxAge.FourteenDays:
                    return DateTime.Now.AddDays(-14);
                case Enums.MaxAge.ThirtyDays:
                    return DateTime.Now.AddDays(-30);
                case Enums.MaxAge.SixtyDays:
                    return DateTime.Now.AddDays(-60);
                case Enums.MaxAge.NinetyDays:
                    return DateTime.Now.AddDays(-90);
                default:
                    return DateTime.Now;
            }
        }

        /// <summary>
        /// Cuts input into consecutive pieces of at most length characters, ignoring word
        /// boundaries. For example, 250 characters give pieces of 100, 100 and 50, and an empty
        /// string gives an empty list.
        /// </summary>
        private List<String> SplitString(String input, int length)
        {
            var retVal = new List<String>();
            for (var i = 0; i < input.Length; i += length)
            {
                int chunkLength = Math.Min(length, input.Length - i);
                retVal.Add(input.Substring(i, chunkLength));
            }
            return retVal;
        }

        /// <summary>
        /// XML loading covers anything Helper.IsUrl accepts, plus local paths that Helper.IsRssXml
        /// marks as RSS XML.
        /// </summary>
        private bool IsLoadByXML(string url)
        {
            return Helper.IsUrl(url) || (Helper.IsPath(url) && Helper.IsRssXml(url));
        }
    }
}

using System;
using System.Net;
using System.Text.RegularExpressions;

namespace Gateway.Util
{
    /// <summary>
    /// Facts about YouTube videos.
    /// </summary>
    public static class YoutubeHelper
    {
        /// <summary>
        /// The duration of the video at the URL, read from its YouTube watch page (the page's "lengthSeconds");
        /// needs the internet.
        /// </summary>
        public static TimeSpan GetYoutubeVideoDuration(string videoUrl)
        {
            using (var client = new WebClient())
            {
                var page = client.DownloadString(videoUrl);
                var length = Regex.Match(page, "\"lengthSeconds\":\"(\\d+)\"");
                if (!length.Success)
                {
                    throw new InvalidOperationException("No video duration on the page " + videoUrl);
                }

                return TimeSpan.FromSeconds(long.Parse(length.Groups[1].Value));
            }
        }
    }
}

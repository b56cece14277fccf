using System;

namespace Gateway.Util
{
    /// <summary>
    /// Facts about YouTube videos.
    /// </summary>
    public static class YoutubeHelper
    {
        /// <summary>
        /// The duration of the video at the URL. Its look-up on YouTube comes with the job that needs it.
        /// </summary>
        public static TimeSpan GetYoutubeVideoDuration(string videoUrl)
        {
            throw new NotImplementedException("YouTube look-ups are not available on this server");
        }
    }
}

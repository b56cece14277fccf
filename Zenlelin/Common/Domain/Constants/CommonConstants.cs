/*
 * Names, paths and text keys for the bundled ffmpeg tool, plus the Internet Explorer executable
 * name.
 */
namespace Zenlelin.Common.Domain.Constants
{
    /// <summary>
    /// Constants shared by the parts.
    /// </summary>
    public static class CommonConstants
    {
        public const string IEExecutionAppName = "iexplore.exe";
        public const string FfmpegInstallationDirectoryName = "ffmpeg";

        public const string FfmpegZipFilePath = "\\Common\\ffmpeg.zip";

        public const string FfmpegFilePath = "ffmpeg";

        public const string FfmpegDefaultBitrade = "1000";

        public const double FfmpegDefaultMiliseconds = 0;

        /// <summary>
        /// Each key includes its trailing separator, as ffmpeg prints it in lines such as
        /// "Duration: 00:01:02.00".
        /// </summary>
        public const string FfmpegVideoDurationKey = "Duration: ";

        public const string FfmpegVideoBitrateKey = "bitrate: ";

        public const string FfmpegVideoFrameKey = "frame=";

        public const string FfmpegVideoTimeKey = "time=";
    }
}

using System;
using Zenlelin.Domain.Core.Enumerations;

namespace Zenlelin.Common.Domain.Models
{
    /// <summary>
    /// A monitor's latest snapshot as the web client gets it: the image's URL in the image cache and what it plays.
    /// </summary>
    public class ScreenFrame
    {
        public string ImageUrl { get; set; }

        public string MachinePhysicalAddress { get; set; }

        public string MachineName { get; set; }

        public string MonitorHandler { get; set; }

        public string ScreenName { get; set; }

        public bool IsFullscreenMode { get; set; }

        public ScreenContentMode ScreenContentMode { get; set; }

        public ScreenContentStatus ScreenContentStatus { get; set; }

        public bool IsPrimary { get; set; }

        public bool IsSplashEnabled { get; set; }

        public bool IsSimplifiedSplashEnabled { get; set; }

        public int? PlaylistId { get; set; }

        public int? PdfPlaylistId { get; set; }

        public string PlaylistTitle { get; set; }

        public int? ApplicationId { get; set; }

        public string ApplicationTitle { get; set; }

        public int? AppPercentProgress { get; set; }

        public TimeSpan? AppTimeLeft { get; set; }
    }
}

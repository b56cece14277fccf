/*
 * Carries the per-screen fields received in real time and has no logic of its own. Every member is
 * a plain settable auto-property, so any value not sent stays at its default: null for the
 * strings, the nullable ids, AppPercentProgress and AppTimeLeft, 0 for ScreenIndex, and false for
 * the flags.
 */
using System;
using Zenlelin.Domain.Core.Enumerations;

namespace Zenlelin.Domain.Core.RealtimeInteraction.ReceivedDataModels
{
    /// <summary>
    /// One screen of a machine's snapshot: its image (base64 JPEG) and what it is playing.
    /// </summary>
    public class ClientScreen
    {
        public string Image { get; set; }

        public string ScreenId { get; set; }

        public int ScreenIndex { get; set; }

        public string ScreenName { get; set; }

        public ScreenContentMode ScreenContentMode { get; set; }

        public ScreenContentStatus ScreenContentStatus { get; set; }

        public bool IsPrimary { get; set; }

        public int? ScheduleId { get; set; }

        public bool ToDecreaseSnapshot { get; set; }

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

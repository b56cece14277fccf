namespace Zenlelin.Domain.Core.ViewModels.MonitorControlViewModels
{
    /// <summary>
    /// Monitors of a tag whose playlists start after a delay.
    /// </summary>
    public class MonitorKeysWithStartingDelay
    {
        public int? Delay { get; set; }

        public int? MonitorTagId { get; set; }
    }
}

namespace Zenlelin.Domain.Core.ViewModels.PlaylistViewModels
{
    /// <summary>
    /// A playlist to start on a monitor.
    /// </summary>
    public class StartPlaylistViewModel
    {
        public string PhysicalAddress { get; set; }

        public string MonitorHandler { get; set; }

        public int PlaylistId { get; set; }
    }
}

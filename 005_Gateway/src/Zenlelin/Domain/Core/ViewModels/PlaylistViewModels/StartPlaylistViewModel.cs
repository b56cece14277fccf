namespace Zenlelin.Domain.Core.ViewModels.PlaylistViewModels
{
    /// <summary>
    /// A playlist to start on a monitor.
    /// </summary>
    public class StartPlaylistViewModel
    {
    }
}

namespace Zenlelin.Domain.Core.ViewModels.PlaylistViewModels
{
    /// <summary>
    /// A new playlist.
    /// </summary>
    public class CreatePlaylistViewModel
    {
    }
}
